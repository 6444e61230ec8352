/*
 * Holds the scene's tutorial prompt objects for other code through the static instance. Start
 * fetches each prompt as a child of this object with Search, using the child's name, and hides it.
 * The two extractor prompts, OE_NoPower and OE_NoStorage, are fetched but keep whatever active
 * state they had.
 */
using UnityEngine;

public class SurvivalSpawns : MonoBehaviour 
{
	public static SurvivalSpawns instance;
	
	public GameObject PressETutorial;
	public GameObject PowerOE; 
	public GameObject EmptySH; 
	public GameObject EmptyPSB; 
	public	GameObject AddCoal; 
	public	GameObject AddCoalMB; 
	public GameObject ScanSomething;
	public GameObject ResearchSomething;
	public GameObject CraftSomething;
	public GameObject OE_NoPower;
	public GameObject OE_NoStorage;
	
	void Start () 
	{
		// instance stays null until Start runs, so any code reading it earlier gets null.
		instance = this;
		
		PressETutorial = transform.Search("Tutorial Press E").gameObject;
		PressETutorial.SetActive(false);

		CraftSomething = transform.Search("Tutorial CraftSomething").gameObject;
		CraftSomething.SetActive(false);
		
		PowerOE = transform.Search("Tutorial PowerExtractor").gameObject;
		PowerOE.SetActive(false);
		EmptySH = transform.Search("Tutorial Empty SH").gameObject;
		EmptySH.SetActive(false);
		
		EmptyPSB = transform.Search("Tutorial Take Power").gameObject;
		EmptyPSB.SetActive(false);
		
		AddCoal = transform.Search("Tutorial AddCoal").gameObject;
		AddCoal.SetActive(false);
		ScanSomething = transform.Search("Tutorial ScanSomething").gameObject;
		ScanSomething.SetActive(false);
		ResearchSomething = transform.Search("Tutorial ResearchSomething").gameObject;
		ResearchSomething.SetActive(false);

		OE_NoPower = transform.Search("Tutorial OE Power").gameObject;
		OE_NoStorage = transform.Search("Tutorial OE Storage").gameObject;


		AddCoalMB = transform.Search("Tutorial AddCoal_MB").gameObject;
		AddCoalMB.SetActive(false);
	}

}
