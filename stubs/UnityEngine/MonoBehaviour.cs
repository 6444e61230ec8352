// Stands in for the engine's Behaviour and MonoBehaviour: components that can be enabled, and the scripts'
// base class, whose messages (Awake, OnEnable, Start, Update, ...) are found by name as the engine finds them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Behaviour : Component
	{
		internal bool mbEnabled = true;

		public Behaviour() { }

		public bool enabled
		{
			get { return mbEnabled; }
			set
			{
				if (mbEnabled == value) return;
				mbEnabled = value;
				MonoBehaviour mb = this as MonoBehaviour;
				if (mb != null && !mbDestroyed && mGameObject.activeInHierarchy)
				{
					if (value) mb.AwakeAndEnable(); else mb.SetEnabledState(false);
				}
			}
		}

		public bool isActiveAndEnabled { get { return mbEnabled && mGameObject.activeInHierarchy; } }
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool mbAwoken, mbStarted, mbOnEnableSent, mbDestroySent;
		internal PlayerLoop.Messages mMessages;
		internal List<PlayerLoop.InvokeEntry> mInvokes;

		public MonoBehaviour() { }

		public static void print(object message) { Debug.Log(message); }

		public void InvokeRepeating(string methodName, float time, float repeatRate)
		{
			if (mInvokes == null) mInvokes = new List<PlayerLoop.InvokeEntry>();
			mInvokes.Add(new PlayerLoop.InvokeEntry { mMethod = methodName, mrDue = Time.time + time, mrRepeat = repeatRate });
			PlayerLoop.msInvoking.Add(this);
		}

		// Awake once (the object being active), then OnEnable if enabled.
		internal void AwakeAndEnable()
		{
			if (!mbAwoken)
			{
				mbAwoken = true;
				PlayerLoop.Call(this, Messages(this).mAwake);
				if (mbDestroyed || !mGameObject.activeInHierarchy) return;
			}
			if (mbEnabled) SetEnabledState(true);
		}

		internal void SetEnabledState(bool on)
		{
			if (mbOnEnableSent == on || !mbAwoken) return;
			mbOnEnableSent = on;
			PlayerLoop.Call(this, on ? Messages(this).mOnEnable : Messages(this).mOnDisable);
		}

		internal void SendDestroy()
		{
			SetEnabledState(false);
			if (mbAwoken && !mbDestroySent) { mbDestroySent = true; PlayerLoop.Call(this, Messages(this).mOnDestroy); }
		}

		internal static PlayerLoop.Messages Messages(MonoBehaviour mb)
		{
			if (mb.mMessages == null) mb.mMessages = PlayerLoop.Messages.For(mb);
			return mb.mMessages;
		}
	}
}
