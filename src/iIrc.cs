/*
 * Callback contract for a private message with its sender, a plain message, and a connection
 * event.
 */
using UnityEngine;
    
public interface iIrc
{
    void OnPm(string user, string message);
    void OnMessage(string message);
  
    void OnConnected();
}
