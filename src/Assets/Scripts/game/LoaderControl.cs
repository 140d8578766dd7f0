/*
 * Runs a loading screen in its own scene: a static LoadLevel call records the target level and
 * opens the loader scene, and this component then loads the target additively in the background.
 * While it loads, a row of letters wobbles, and a highlighted copy of each letter fades in from
 * left to right as progress passes that letter. When loading finishes, the letters fade out,
 * listed objects are destroyed and the loader removes itself.
 */
using UnityEngine;

public class LoaderControl : MenuControlBase
{
	const string LoaderLevelName = "X_Loader";

	const float StartAsyncLoadingAfter = 1.0f;
	/// <summary>
	/// Phase spread across the row: with offsets running 0..1, the first and last letters are half
	/// a sine period apart.
	/// </summary>
	const float Swing = Mathf.PI;
	const float WobbleAmplitude = 0.03f;
	const float WobbleFrequency = 4.0f;
	/// <summary>
	/// Lower bound on how fast the displayed progress rises: 0.1 per second, so a full bar takes at
	/// most ten seconds of display time.
	/// </summary>
	const float SmoothProgressIncrementPerSec = 0.1f;
	const float DestroyAfter = 4.0f;

	public GUITexture[] Letters;
	public GUITexture[] LettersHilighted;

	public Object[] DestroyObjectsAfterAdditiveLoading;
	public Object[] DestroyObjectsAfterAdditiveLoadingAsap;

	protected float	startTime;
	protected float[] letterOffsets;
	protected AsyncOperation loading;
	protected float	progress;
	protected bool complete;
	protected float	completedAt;
	protected bool done;

    /// <summary>
    /// Pending target, shared between the static entry points and the loader instance; a valid
    /// index takes priority over the name.
    /// </summary>
    static int NextLoading_LevelIndex = -1;
    static string NextLoading_LevelName;
	public static void LoadLevel (int levelIndex)
	{
	    // Negative indices are ignored and leave any earlier request untouched.
	    if (levelIndex < 0)
	        return;
		NextLoading_LevelIndex = levelIndex;
		NextLoading_LevelName = null;
		Application.LoadLevel(LoaderLevelName);
	}
	public static void LoadLevel (string levelName)
	{
        // Requests for the loader scene itself are ignored.
        if (string.IsNullOrEmpty(levelName) || string.Equals(levelName, LoaderLevelName, System.StringComparison.OrdinalIgnoreCase))
	        return;
		NextLoading_LevelIndex = -1;
        // Any prefix of the bestiary scene name, including a partial one, resolves to the full
        // name.
        if ("X_Menu_Bestiary".StartsWith(levelName)) levelName = "X_Menu_Bestiary";
		NextLoading_LevelName = levelName;
		Application.LoadLevel(LoaderLevelName);
	}
	
	#region MenuControlBase Interface
	
	public override bool IsStandaloneScene
	{
		get
		{
			return true;
		}
	}

	protected override void Awake ()
	{
		if (initialized)
			return;
	
		base.Awake();
		
		startTime = Time.time;
		
		// Normalises each letter's x position to 0..1; for example, x values 100, 150 and 200 give
		// 0, 0.5 and 1.
		letterOffsets = new float[Letters.Length];
		float first = Letters[0].pixelInset.x;
		float last = Letters[Letters.Length - 1].pixelInset.x;
		float diff = last - first;
		for (int i=0, len=Letters.Length; i<len; i++)
		{
			letterOffsets[i] = (Letters[i].pixelInset.x - first) / diff;
		}
		
		progress = 0.0f;
		complete = false;
		completedAt = 0.0f;
		done = false;
	}
	
	protected override void Update ()
	{
		if (done)
			return;
		
		if (loading == null)
		{
			// The load starts only after the loader scene has run alone for StartAsyncLoadingAfter
			// seconds.
			if (Time.time - startTime > StartAsyncLoadingAfter)
			{
				if (NextLoading_LevelIndex != -1)
				{
					Application.backgroundLoadingPriority = ThreadPriority.Low;
					loading = Application.LoadLevelAdditiveAsync(NextLoading_LevelIndex);
					// The request is cleared so that a later loader instance does not load the
					// same level again.
					NextLoading_LevelIndex = -1;
					NextLoading_LevelName = null;
					
					progress = 0.0f;
					complete = false;
					completedAt = 0.0f;
					done = false;
				}
				else if (!string.IsNullOrEmpty(NextLoading_LevelName))
				{
					Application.backgroundLoadingPriority = ThreadPriority.Low;
					loading = Application.LoadLevelAdditiveAsync(NextLoading_LevelName);
					NextLoading_LevelIndex = -1;
					NextLoading_LevelName = null;
					
					progress = 0.0f;
					complete = false;
					completedAt = 0.0f;
					done = false;
				}
			}
		}
		else
		{
			// Progress never falls; it follows the real progress or the steady minimum rate,
			// whichever is higher.
			if (!loading.isDone)
			{
				// Smooth out the progress to avoid image tear, it jumps from 0.9 to 1.0
				progress = Mathf.Max(progress + Time.deltaTime * SmoothProgressIncrementPerSec, loading.progress);
			}
			else if (!complete)
			{
				complete = true;
				completedAt = Time.time;
				
				progress = 1.0f;
				Overlay = null;
				
				// Swaps instantly to the fully highlighted state; OnGUI then fades both sets out.
				for (int i=0, len=Letters.Length; i<len; i++)
				{
					Color lettersColor = Letters[i].color;
					lettersColor.a = 0.0f;
					Letters[i].color = lettersColor;
				
					lettersColor = LettersHilighted[i].color;
					lettersColor.a = 1.0f;
					LettersHilighted[i].color = lettersColor;
				}

				// search for cameras to see if we should overlay the new cameras over this one or destroy this one
				bool bCamerasFound = false;
				// Another camera means the loaded level brings its own view, so this camera's
				// audio listener is disabled to leave that level's listener active.
				foreach (Camera cam in Object.FindSceneObjectsOfType(typeof(Camera)))
				{
					if (cam != camera)
					{
						bCamerasFound = true;
						break;
					}
				}
				
				AudioListener myAudioListener = camera.GetComponent<AudioListener>();
				if (myAudioListener)
					myAudioListener.enabled = !bCamerasFound;
				
				foreach(Object obj in DestroyObjectsAfterAdditiveLoadingAsap)
					DestroyObject(obj);
				foreach(Object obj in DestroyObjectsAfterAdditiveLoading)
					DestroyObject(obj, DestroyAfter);
			}
			else if (Time.time - completedAt > DestroyAfter + 1.0f) // some time after fading out completely destroy self
			{
				// Setting done stops Update and OnGUI from touching the letters while the object
				// is being destroyed.
				done = true;
				DestroyObject(gameObject);
			}
		}
		
		base.Update();
	}

	protected override void OnGUI ()
	{
		if (done)
			return;
		
		float delta = Time.time - startTime;
		
		// Letters movement
		for (int i=0, len=Letters.Length; i<len; i++)
		{
			float yOffset = Mathf.Sin(letterOffsets[i] * Swing + delta * WobbleFrequency) * WobbleAmplitude;
			// Share of the bar that has reached this letter: progress 0.3 at offset 0.6 gives 0.5,
			// and progress 0.6 or more gives 1.
			float lettersMoveAlpha = (loading != null) ? Mathf.Clamp01(progress / letterOffsets[i]) : 0.0f;

			Vector3 lettersOffset = Letters[i].transform.localPosition;
			lettersOffset.y = yOffset;
			Letters[i].transform.localPosition = lettersOffset;
		
			Color lettersColor = Letters[i].color;
			// With a share of 0.5, the plain letter stays at alpha 0.5; at 1 it falls to 0, while
			// the highlighted copy below rises from 0.25 to 0.5.
			lettersColor.a = complete ? Mathf.MoveTowards(lettersColor.a, 0.0f, (Time.deltaTime / DestroyAfter) / 2) : 0.5f - Mathf.Clamp(lettersMoveAlpha - 0.5f, 0.0f, 0.5f);
			Letters[i].color = lettersColor;
			
			lettersOffset = LettersHilighted[i].transform.localPosition;
			lettersOffset.y = yOffset;
			LettersHilighted[i].transform.localPosition = lettersOffset;
		
			lettersColor = LettersHilighted[i].color;
			lettersColor.a = complete ? Mathf.MoveTowards(lettersColor.a, 0.0f, (Time.deltaTime / DestroyAfter) / 2) : lettersMoveAlpha * 0.5f;
			LettersHilighted[i].color = lettersColor;
		}
		
	      base.OnGUI();
	}
	
	#endregion
}
