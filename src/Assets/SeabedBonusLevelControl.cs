/*
 * Runs a seabed bonus level in which the player repeats randomly generated tone sequences by
 * clicking five colored buttons. Each level update steps the seahorse swarm, the sponge lighting
 * and a hand-driven coroutine that plays a sequence, records it in spongeSequence and then waits
 * for answers. OnGUI consumes that list from the front as the player clicks. Correct taps raise
 * lanternAttraction, and once it reaches 1 the character update lets the lantern fish bite a
 * nearby seahorse, which the seahorse update later respawns. Timeouts and mistakes cost lives,
 * shorten later sequences and send the seahorses away by making lanternAttraction negative.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Sponges, colors, tone clips and GUI buttons are matched by index 0 to 4 throughout, and the
/// loops that hard-code 5 rely on each of those arrays having that length.
/// </summary>
public sealed class SeabedBonusLevelControl : BonusLevelControlBase
{
    #region private consts

    private const float WhirlRadius = 0.1f;
    private const float GravityConst = 5.0f;
    /// <summary>
    /// Turbulence moves the character around its orbit. A target between -10 and 10 is picked
    /// whenever the smoothed location comes within 1 of the old target, and the location chases it
    /// with a smooth time of TurbulenceTravelTime seconds at no more than TurbulenceMaxSpeedPerSec
    /// units per second.
    /// </summary>
    private const float TurbulenceTargetRadius = 10.0f;
    private const float TurbulenceMaxSpeedPerSec = 1.0f;
    private const float TurbulenceTravelTime = 20.0f;
    private const float TurbulenceVelocityDisplayFactor = 0.01f;//maybe this should be fix and not depend on framerate
    
    /// <summary>
    /// Index i is the color of sponge i, GUI button i and tone clip i. Both lanternColorSlot and
    /// the entries of spongeSequence are indices into this array.
    /// </summary>
    private static readonly Color[] LanternColors = new Color[]{
        new Color(1.0f, 0.109803922f, 0.411764741f, 1.0f),
        new Color(1.0f, 0.929411769f, 0.247058824f, 1.0f),
        new Color(0.0f, 0.584313750f, 1.0f,         1.0f),
        new Color(0.325490206f, 1.0f, 0.176470593f, 1.0f),
        new Color(0.796078444f, 0.843137264f, 0.854901969f, 1.0f),
    };

    private static readonly AnimationDefinition SeaHorseAniSwim = new AnimationDefinition("seepferdchen_walk", 10, 2, 0.5f, false);
    private static readonly AnimationDefinition LanternFishAniWait = new AnimationDefinition("angelfisch_event_idle", 10, 1, 1.0f, false);
    private static readonly AnimationDefinition LanternFishAniSwim = new AnimationDefinition("angelfisch_walk", 10, 1, 1.0f, false);
    /// <summary>
    /// Awake reuses this light-switch animation as the daze, hit and die animation.
    /// </summary>
    private static readonly AnimationDefinition LanternFishAniSwitch = new AnimationDefinition("angelfisch_event_lightswitch", 26, 4, 1.0f, true, "lanternfish_switch", SfxFlags.None, 1.0f);
    private static readonly AnimationDefinition LanternFishAniOpen = new AnimationDefinition("angelfisch_event_mouthopen", 30, 3, 1.0f, true);    
    private static readonly AnimationDefinition LanternFishAniBite = new AnimationDefinition("angelfisch_star_bite", 35, 3, 1.0f, true, "lanternfish_bite", SfxFlags.None, 1.0f);
    private static readonly AnimationDefinition LanternFishAniLaugh = new AnimationDefinition("angelfisch_walk", 40, 4, 1.0f, false, "lanternfish_laugh", SfxFlags.None, 1.0f);

    #endregion
    #region scene references

    /// <summary>
    /// Each seahorse's index also selects its velocity slot in seahorseSpeeds, and Awake reads this
    /// array's length, so it has to be assigned before Awake runs.
    /// </summary>
    public Transform[] SeaHorses;

    public Transform Lantern, LanternAnchor;
    public Transform SpongeA, SpongeB, SpongeC, SpongeD, SpongeE;

    public Transform LightBeam;
    public Transform GrassCollection;

    public ParticleEmitter SpongeABubbles, SpongeABubbles2;
    public ParticleEmitter SpongeBBubbles, SpongeBBubbles2;
    public ParticleEmitter SpongeCBubbles, SpongeCBubbles2;
    public ParticleEmitter SpongeDBubbles, SpongeDBubbles2;
    public ParticleEmitter SpongeEBubbles, SpongeEBubbles2;

    public Light EnvironmentLight;
    public Material EnvironmentMat, LanternMat, SpongeAMat, SpongeBMat, SpongeCMat, SpongeDMat, SpongeEMat;
    /// <summary>
    /// Button textures for the five color slots. OnGUI lays them out left to right in this order
    /// and reads their sizes on every GUI pass.
    /// </summary>
    public Texture2D ColA, ColB, ColC, ColD, ColE;
    public GUIText GuiLives;

    #endregion
    #region public interface

    public override Level Level
    {
        get
        {
            return Level.Bonus_Seabed;
        }
    }

    #endregion
    #region customization

    private float StartLives = 1.1f;//lives at start of bonus level
    private float ReplayTimePerTone = 2.0f;//time for replaying a sequence per tone
    private float PlayDurationMin = 0.2f;//the min sound duration for a single note within a sequence
    private float PlayDurationMax = 1.0f;//the max sound duration for a single note within a sequence
    private float PlayPauseMin = 0.5f;//the min pause between single tones within a sequence
    private float PlayPauseMax = 1.0f;//the max pause between single tones within a sequence    
    private float SequencePause = 2.0f;//pause before replaying a sequence and after playing a sequence

    /// <summary>
    /// Applied as a multiplier on timeout, so an attraction of 0.9 drops to about 0.6 while a
    /// negative attraction stays negative.
    /// </summary>
    private float LanternAttractionDecreaseTimeout = 0.667f;//how much the seahorses will lose their attraction after a timeout

    /// <summary>
    /// Added to spongeTones after each fully repeated sequence; starting from 3, ten successes give
    /// about 6.
    /// </summary>
    private float AddTonesStepIfCorrect = 3 * 0.1f;//by how much to increase the seahorses amount after correct sequence
    /// <summary>
    /// About 18 correct taps add up to one life, since 18 × 0.05556 ≈ 1.0.
    /// </summary>
    private float LifeGainPerToneIfCorrect = 0.05556f;//how much life to earn per correctly pressed tone

    /// <summary>
    /// Both tone decreases are clamped so spongeTones never drops below 3; for example, 3.6 becomes
    /// about 3.27 and 3.2 becomes 3.
    /// </summary>
    private float SubtractTonesStepIfTimeout = 0.33334f;//by how much to decrease the amount of seahorses after timeout
    private float SubtractLifeIfTimeout = 1.0f;//how much life to lose after a timeout

    private float SubtractTonesStepIfIncorrect = 0.33334f;//by how much to decrease the amount of seahorses after mistake
    private float LifeGainPerSequenceIfCorrect = 0.0f;//how much life to get merely for a correct sequence
    private float SubtractLifeIfIncorrect = 1.0f;//how much life to lose after a mistake

    #endregion
    #region implementation

   
    #region sounds
    
    //tones for sponge
    private AudioClip[][] SfxSpongeTones;
    private AudioClip[] SfxSuccess, SfxBuzzer, SfxTimeout;
    
    #endregion
    #region misc data

    //also: gui and entities
    private float lives;

    /// <summary>
    /// Per-seahorse velocity kept between frames and passed by reference to the move helper, so
    /// each seahorse eases on its own.
    /// </summary>
    private Vector3[] seahorseSpeeds;
    /// <summary>
    /// Drifts toward a fresh random value in 0..1 every frame at up to 1 per second.
    /// UpdateSeaHorses maps it to a stretch of 0.3..2.3.
    /// </summary>
    private float seahorseTightness;

    /// <summary>
    /// -1 means no color has been picked yet. Otherwise it holds 0 to 4, set by the last clicked
    /// button.
    /// </summary>
    private int lanternColorSlot;
    /// <summary>
    /// Starting at -100 puts the lantern's 2-second glow window already in the past, so the lantern
    /// starts dark.
    /// </summary>
    private float lastLanternColorSwitch;

    //attraction of seahorses by lantern fish (0 - 1)
    //if set to -1 (explicitly), wrong note, seahorses will simply evaporate
    //negative values are also used to manipulate the seahorses behaviour in case of a timeout
    private float lanternAttraction;

    //for turbulence
    private float turbulenceNextTarget;
    /// <summary>
    /// turbulenceSpot is the character's angle around the platform in radians, kept below 2π by the
    /// modulo. turbulenceVelocity is the SmoothDamp velocity and also drives the swim animation.
    /// </summary>
    private float turbulenceTarget, turbulenceLocation, turbulenceVelocity, turbulenceSpot;

    //for sponge handling
    private float[] spongeActivity;
    /// <summary>
    /// sponges, spongeMats, spongeBubbles and spongeBubbles2 are built in Awake from the A to E
    /// fields in the same order, so index i refers to the same sponge in each array.
    /// </summary>
    private Transform[] sponges;
    private Material[] spongeMats;

    private ParticleEmitter[] spongeBubbles;
    private ParticleEmitter[] spongeBubbles2;

    //for sponge handling    
    private IEnumerator spongeSequencer;
    /// <summary>
    /// Difficulty held as a fractional tone count that never goes below 3. Its whole part is the
    /// base sequence length, and its fraction spreads extra tones over a cycle of three rounds.
    /// </summary>
    private float spongeTones;
    /// <summary>
    /// True from the second step of a round until its playback ends. OnGUI hides the color buttons
    /// while it is set, so the player can't answer during playback.
    /// </summary>
    private bool spongesActive;
    
    /// <summary>
    /// Notes still to be repeated, in order. The coroutine appends each note it plays, and OnGUI
    /// removes the front note on a correct tap or clears the whole list on a wrong one.
    /// </summary>
    private List<int> spongeSequence;

    /**
     * For counting statistics. max tones per sequence.
     */ 
    private int lastSequenceTones;
    /**
     * For counting statistics. nr. of correct sequences in a row.
     */
    private int consecutiveSequences;
    /**
     * The next triplet index.
     */
    private int nextTripletIndex;

    
    #endregion
    #region init

    /// <summary>
    /// Sets this level's parameters on the base class before base.Awake runs, so the base setup
    /// sees them; it returns at once if initialized is already set.
    /// </summary>
    protected override void Awake()
    {
        if (this.initialized)
        {
 	        return;
        }
        this.CharacterEnergyActivated = false;

        this.PlatformSurfaceRadius = 7.85f;

        this.CameraExtraDistance = 5;
        this.CameraLookAtOffset = Vector3.zero;
        this.CameraRotationOffsetRad = PI;
        this.CameraSteadyShake = 0.25f;

        this.EntityFallPerSec = 5;

        this.BonusMustFallToPlatform = false;
        this.CharacterFallTimeout = 0.0f;
        this.CharacterMass = 0.0f;

        //init data
        this.lives = this.StartLives;
               

        //for character
        this.CharAniIdle2 = this.CharAniIdle1 = LanternFishAniWait;
        this.CharAniDaze = LanternFishAniSwitch;
        this.CharAniHit = LanternFishAniSwitch;
        this.CharAniDie = LanternFishAniSwitch;
        this.CharAniFall = this.CharAniFallAlmost = LanternFishAniSwim;
        this.CharAniWalk = this.CharAniWalkLoaded = LanternFishAniSwim;
        this.CharAniWalkSlow = LanternFishAniSwim;
        this.CharAniRun = LanternFishAniSwim;        

        // No kick combos and no roll animation, which matches the kick overrides below that do
        // nothing.
        this.CharAnisKick = new KickComboDefinition[0];
        this.CharAniRoll = null;
        
        this.CharAniAchievement = LanternFishAniLaugh;

        //others
        this.seahorseSpeeds = new Vector3[this.SeaHorses.Length];
        
        this.seahorseTightness = 1;

        this.lanternColorSlot = -1;
        this.lastLanternColorSwitch = -100.0f;
        this.lanternAttraction = 0;

        //set up arrays (easier to handle those that way)         
        this.sponges = new Transform[]{this.SpongeA, this.SpongeB, this.SpongeC, this.SpongeD, this.SpongeE };
        this.spongeMats = new Material[]{
            this.SpongeAMat, 
            this.SpongeBMat,
            this.SpongeCMat,
            this.SpongeDMat, 
            this.SpongeEMat,
        };

        //set the color for each material
        for(int i = 0; i < 5; i++)
        {
            // Tints each sponge material with its slot color. Unlike the emitters, these materials
            // are not null-checked, so all five must be assigned.
            this.spongeMats[i].color = LanternColors[i];
        }

        this.spongeBubbles = new ParticleEmitter[]{
            this.SpongeABubbles, this.SpongeBBubbles, this.SpongeCBubbles, this.SpongeDBubbles, this.SpongeEBubbles
        };
        this.spongeBubbles2 = new ParticleEmitter[]{
            this.SpongeABubbles2, this.SpongeBBubbles2, this.SpongeCBubbles2, this.SpongeDBubbles2, this.SpongeEBubbles2
        };

        // spongeActivity[i] holds the LevelTime until which sponge i is lit; 0 keeps it dark.
        this.spongeActivity = new float[5];

        // A null sequencer makes the first UpdateSpongeSequencer call create a new coroutine.
        this.spongeSequencer = null;
        this.spongeTones = 3;

        this.spongeSequence = new List<int>(16);

        // Each emitter is optional. Emitters start switched off and tinted in their sponge's
        // color, and UpdateSponges turns them on only while that sponge is lit.
        if(this.SpongeABubbles)
        {
            this.SpongeABubbles.emit = false;
            this.SpongeABubbles.renderer.material.SetColor("_TintColor", LanternColors[0]);
        }
        if(this.SpongeABubbles2)
        {
            this.SpongeABubbles2.emit = false;
            this.SpongeABubbles2.renderer.material.SetColor("_TintColor", LanternColors[0]);
        }

        if(this.SpongeBBubbles)
        {
            this.SpongeBBubbles.emit = false;
            this.SpongeBBubbles.renderer.material.SetColor("_TintColor", LanternColors[1]);
        }
        if(this.SpongeBBubbles2)
        {
            this.SpongeBBubbles2.emit = false;
            this.SpongeBBubbles2.renderer.material.SetColor("_TintColor", LanternColors[1]);
        }

        if(this.SpongeCBubbles)
        {
            this.SpongeCBubbles.emit = false;
            this.SpongeCBubbles.renderer.material.SetColor("_TintColor", LanternColors[2]);
        }
        if(this.SpongeCBubbles2)
        {
            this.SpongeCBubbles2.emit = false;
            this.SpongeCBubbles2.renderer.material.SetColor("_TintColor", LanternColors[2]);
        }

        if(this.SpongeDBubbles)
        {
            this.SpongeDBubbles.emit = false;
            this.SpongeDBubbles.renderer.material.SetColor("_TintColor", LanternColors[3]);
        }
        if(this.SpongeDBubbles2)
        {
            this.SpongeDBubbles2.emit = false;
            this.SpongeDBubbles2.renderer.material.SetColor("_TintColor", LanternColors[3]);
        }

        if(this.SpongeEBubbles)
        {
            this.SpongeEBubbles.emit = false;
            this.SpongeEBubbles.renderer.material.SetColor("_TintColor", LanternColors[4]);
        }
        if(this.SpongeEBubbles2)
        {
            this.SpongeEBubbles2.emit = false;
            this.SpongeEBubbles2.renderer.material.SetColor("_TintColor", LanternColors[4]);
        }

        //construct array of camera facing plants
        List<Transform> plants = new List<Transform>(this.CameraFacing);
        // Appends every direct child of GrassCollection to the camera-facing list and keeps any
        // entries already in it.
        for (int i = 0, ii = this.GrassCollection.childCount; i < ii; ++i)
        {
            plants.Add(this.GrassCollection.GetChild(i));
        }
        this.CameraFacing = plants.ToArray();

        //do not change the order / contents as this corresponds to the enum ordering
        this.SfxSpongeTones = new AudioClip[][]{
            AnimationDefinition.LoadAudio("sponge_a", this.Level, "sponge a tone"),
            AnimationDefinition.LoadAudio("sponge_b", this.Level, "sponge b tone"),
            AnimationDefinition.LoadAudio("sponge_c", this.Level, "sponge c tone"),
            AnimationDefinition.LoadAudio("sponge_d", this.Level, "sponge d tone"),
            AnimationDefinition.LoadAudio("sponge_e", this.Level, "sponge e tone")
        };

        this.SfxSuccess = AnimationDefinition.LoadAudio("collect_heart", this.Level, "success");
        this.SfxBuzzer = AnimationDefinition.LoadAudio("actor_impact", this.Level, "fail");
        this.SfxTimeout = AnimationDefinition.LoadAudio("message_killed", this.Level, "timeout");
        
        // base.Awake runs only after the sponge, sound and camera-facing setup above.
        base.Awake();  

        //update gui labels
        this.UpdateUI();
    }

    #endregion
    #region clean up

    /// <summary>
    /// Restores the lantern material's tint to white, because UpdateCharacter keeps changing this
    /// material's tint while the level runs.
    /// </summary>
    protected override void OnDisable()
    {
        this.LanternMat.SetColor("_TintColor", Color.white);

        base.OnDisable();
    }    

    #endregion
    #region OnGUI

    /// <summary>
    /// Handles the player's answers. When no sequence is playing and the game is neither paused nor
    /// the character dead, it draws five color buttons and checks a click against the front of
    /// spongeSequence.
    /// </summary>
    protected override void OnGUI()
    {
        base.OnGUI();
        
        if(!this.spongesActive && !this.paused && !this.charDead)
        {
            // Centers the row horizontally. With five 64-pixel icons on a 1024x768 screen, x = 512
            // - 320/2 = 352 and y = 768 - 64/2 = 736.
            int x = (Screen.width / 2) - (this.ColA.width + this.ColB.width + this.ColC.width + this.ColD.width + this.ColE.width) / 2;
            int y = Screen.height - Mathf.Max(this.ColA.height, this.ColB.height, this.ColC.height, this.ColD.height, this.ColE.height) / 2;

            //if to change sponge color
            bool change = false;

            // Each rect is vertically centered on y, so with the numbers above the tops sit at 704
            // and the bottoms at the screen edge. x advances inside each later rect expression.
            // Because of the else-if chain, a click on an earlier button stops the later buttons
            // from being drawn for that event, so at most one slot is taken per event.
            if(change |= GUI.Button(new Rect(x, y - this.ColA.height / 2, this.ColA.width, this.ColA.height), this.ColA, GUIStyle.none))
            {
                this.lanternColorSlot = 0;//red
            }
            else if(change |= GUI.Button(new Rect(x += this.ColA.width, y - this.ColB.height / 2, this.ColB.width, this.ColB.height), this.ColB, GUIStyle.none))
            {
                this.lanternColorSlot = 1;//yellow
            }
            else if(change |= GUI.Button(new Rect(x += this.ColB.width, y - this.ColC.height / 2, this.ColC.width, this.ColC.height), this.ColC, GUIStyle.none))
            {
                this.lanternColorSlot = 2;//blue
            }
            else if(change |= GUI.Button(new Rect(x += this.ColC.width, y - this.ColD.height / 2, this.ColD.width, this.ColD.height), this.ColD, GUIStyle.none))
            {
                this.lanternColorSlot = 3;//green
            }
            else if(change |= GUI.Button(new Rect(x += this.ColD.width, y - this.ColE.height / 2, this.ColE.width, this.ColE.height), this.ColE, GUIStyle.none))
            {
                this.lanternColorSlot = 4;//white
            }            

            if(change)
            {
                // Restarts the lantern's 2-second glow in the chosen color and plays that slot's
                // tone, whatever the outcome.
                this.lastLanternColorSwitch = LevelTime;
                this.PlaySound(this.SfxSpongeTones[this.lanternColorSlot], 1.0f, 1.0f);

                // A click while no notes are pending, such as in the brief gap between two rounds,
                // counts as a mistake.
                if(this.spongeSequence.Count == 0)
                {
                    this.PrintScore(this.Camera.camera.ScreenToWorldPoint(Input.mousePosition + new Vector3(0, 128, this.PlatformSurfaceRadius)),
                        Localized.Get(ResItem.ToneInvalid), 20, Color.red);
                    
                    this.lanternAttraction = -1;//make them bugger off

                    // A life total at or below the penalty ends the game at 0 instead of going
                    // negative. Starting from 1.1, one mistake leaves 0.1 and the next one ends
                    // the game.
                    if(this.lives <= this.SubtractLifeIfIncorrect)
                    {
                        this.lives = 0;
                        this.EndGame();//game over
                    }
                    else
                    {
                        this.lives -= this.SubtractLifeIfIncorrect;
                    }
                    this.UpdateUI();
                }
                else if(this.spongeSequence[0] != this.lanternColorSlot)
                {
                    // The message is tinted with the expected color, which is read from
                    // spongeSequence before the list is cleared below.
                    this.PrintScore(this.Camera.camera.ScreenToWorldPoint(Input.mousePosition + new Vector3(0, 128, this.PlatformSurfaceRadius)),
                        new string[]{
                            Localized.Get(ResItem.ToneWrong1), Localized.Get(ResItem.ToneWrong2), 
                            Localized.Get(ResItem.ToneWrong3), Localized.Get(ResItem.ToneWrong4)
                        }[UnityEngine.Random.Range(0, 4)], 20, LanternColors[spongeSequence[0]]);

                    this.lanternAttraction = -1;//make them bugger off
                    this.spongeSequence.Clear();
                                        
                    if(this.lives <= this.SubtractLifeIfIncorrect)
                    {
                        this.lives = 0;
                        this.EndGame();//game over
                    }
                    else
                    {
                        this.lives -= this.SubtractLifeIfIncorrect;
                    }
                    this.UpdateUI();
                }
                else 
                {
                    this.PrintScore(this.Camera.camera.ScreenToWorldPoint(Input.mousePosition + new Vector3(0, 128, this.PlatformSurfaceRadius)),
                        new string[]{
                            Localized.Get(ResItem.ToneCorrect1), Localized.Get(ResItem.ToneCorrect2), 
                            Localized.Get(ResItem.ToneCorrect3), Localized.Get(ResItem.ToneCorrect4)
                        }[UnityEngine.Random.Range(0, 4)], 20, LanternColors[this.spongeSequence[0]]);

                    // Each correct tap adds 1/spongeTones. At spongeTones 3, three correct taps
                    // take an attraction of 0 to about 1, which lets the seahorses reach the
                    // lantern fish. Starting from -1 after a bite or mistake, the same taps only
                    // bring it back to about 0.
                    this.lanternAttraction += 1.0f / this.spongeTones;
                    this.lives += this.LifeGainPerToneIfCorrect;
                    this.UpdateUI();

                    // Removing the matched note makes the next note the expected one. When the
                    // list empties, the sequencer scores the round as a success.
                    this.spongeSequence.RemoveAt(0);
                }
            }
        } 
    }

    #endregion
    #region internal routines

    /// <summary>
    /// Reports the latest round's length and the current streak. It is called only from the
    /// sequencer's success branch, so lastSequenceTones is always the length of a sequence that was
    /// fully repeated.
    /// </summary>
    private void UpdateCustomStats()
    {
         this.stats.AnnounceCustom("sequencerTones", Mathf.FloorToInt(this.lastSequenceTones), 
            Statistics.MergeFunction.Max, string.Empty, Localized.Get(ResItem.StatsMaxTones));

         this.stats.AnnounceCustom("sequencerConsecutive", this.consecutiveSequences,
            Statistics.MergeFunction.Max, string.Empty, Localized.Get(ResItem.StatsMaxSequences));
     }

    /// <summary>
    /// Within a frame, the seahorses move using the current lanternAttraction, then the sponges
    /// show spongeActivity, and then the sequencer advances one step and may change both for the
    /// next frame.
    /// </summary>
    protected override void UpdateAllNPCs()
    {
        this.UpdateSeaHorses();
        this.UpdateSponges();
        this.UpdateSpongeSequencer();
    }
    
    //overrides
    protected override void UpdateCamera()
    {
        // After the base camera update, each frame eases the scene toward its dim look: the floor
        // texture scale toward (1, 0.6), the light toward intensity 0.01 at 0.5 per second, and
        // the fog end toward 50.
        base.UpdateCamera();

        //on floor movement of the moss
        this.EnvironmentMat.mainTextureScale = Vector2.MoveTowards(this.EnvironmentMat.mainTextureScale, new Vector2(1, 0.6f), 0.3f * LevelDeltaTime);
        
        //lighting
        float illumination = Mathf.MoveTowards(this.EnvironmentLight.intensity, 0.01f, 0.5f * LevelDeltaTime);
        this.EnvironmentLight.intensity = illumination;
        // Decal brightness follows the light, so at intensity 0.01 the decals get a grey of 0.01 ×
        // 2 + 0.2 = 0.22.
        illumination = illumination * 2 + 0.2f;
        
        //obviously inefficient...
        foreach(PlatformMaterialSetting setting in this.PlatformDecals)
        {
            setting.currentMaterialInstance.SetColor("_Color", new Color(illumination, illumination, illumination, 1));
        }
        RenderSettings.fogEndDistance = Mathf.MoveTowards(RenderSettings.fogEndDistance, 50.0f, 20.0f * LevelDeltaTime);

        if (this.LightBeam)//we won't need this anymore
        {
            this.LightBeam.gameObject.active = false;
        }

        // Snapped to its anchor after the base update so the lantern follows the lantern fish each
        // frame.
        this.Lantern.position = this.LanternAnchor.position;
    }

    /// <summary>
    /// Gives a point on a circle of 1.2 times the platform radius (about 9.42) at angle
    /// turbulenceSpot. The point bobs up to 1.5 above and below with LevelTime and is raised by the
    /// platform surface height there. At angle 0, x is 0 and z is about 9.42.
    /// </summary>
    protected override Vector3 CharacterSpawnPoint
    {
        get
        {
            Vector3 result = new Vector3(
                Mathf.Sin(this.turbulenceSpot) * this.PlatformSurfaceRadius * 1.2f,
                Mathf.Sin(LevelTime) * 1.5f,
                Mathf.Cos(this.turbulenceSpot) * this.PlatformSurfaceRadius * 1.2f
            );
            result.y += this.GetPlatformSurface(result);
            return result;
        }
    }

    //turbulence effect
    protected override void UpdateCharacter()
    {
        // The character is not steered by the player. It drifts around the platform as
        // turbulenceSpot changes, faces the center, shows the lantern color and bites seahorses
        // once the attraction is full.
        Vector3 pos = this.Character.localPosition;

        //quite unpredictable turbulences
        float diff = Mathf.Abs(this.turbulenceTarget - this.turbulenceLocation);        
        // A new target is chosen only once the location is within 1 of the old one, so the drift
        // changes direction at unpredictable moments.
        if (diff < 1.0f)
        {            
            this.turbulenceTarget = (UnityEngine.Random.value * 2 - 1) * TurbulenceTargetRadius; 
        }

        this.turbulenceLocation = Mathf.SmoothDamp(
            this.turbulenceLocation,
            this.turbulenceTarget,
            ref this.turbulenceVelocity,
            TurbulenceTravelTime, TurbulenceMaxSpeedPerSec
        );

        // The SmoothDamp velocity, not the location, moves the angle. A velocity of 1 advances
        // turbulenceSpot by 0.01 radians per frame.
        this.turbulenceSpot = (this.turbulenceSpot + this.turbulenceVelocity * TurbulenceVelocityDisplayFactor) % PI2;
                
        //keep character near spawn point
        Vector3 targetPos = this.CharacterSpawnPoint;        
        this.StandardBehaviour_MoveTowards(this.Character, targetPos, BonusDragSpeedPerSec, false, false, false);

        this.Animate(this.Character, LanternFishAniSwim, this.turbulenceVelocity);
                      
        //adapt rotation (do't facilitate Y which means up/down)
        float mag = pos.magnitude;

        if (mag < this.PlatformSurfaceRadius)
        {
            pos = pos.normalized * this.PlatformSurfaceRadius;
        }
        else if (mag > this.PlatformSurfaceRadius * 1.5f)
        {
            pos = pos.normalized * this.PlatformSurfaceRadius * 1.5f;
        }

        pos = targetPos;

        this.Character.localPosition = pos;

        // Facing -pos points the lantern fish toward the platform center at the local origin.
        this.StandardBehaviour_RotateTowards(this.Character, -pos, false, false);

        //lantern color
        Color lanternColor = (this.lanternColorSlot == -1 || LevelTime - this.lastLanternColorSwitch > 2.0f)?
            Color.black : LanternColors[this.lanternColorSlot];
        lanternColor.a = 1;
        this.LanternMat.SetColor("_TintColor", Color.Lerp(this.LanternMat.GetColor("_TintColor"), lanternColor, 2.0f * LevelDeltaTime));

        // then guess who the lovely seahorses want to bite ;)
        if(this.lanternAttraction >= 1.0f)
        {
            //check if any seahorse is close to the lantern fish
            if(this.GetPlatformObjectAt(this.Character.localPosition, 1.5f, this.SeaHorses, true) != null)
            {
                // The 1.5 radius only opens the mouth; the bite below needs a seahorse within
                // 0.75.
                this.Animate(this.Character, LanternFishAniOpen);

                // then check if there are seahorses near her mouth                
                Transform hit = this.GetPlatformObjectAt(this.Character.localPosition, 0.75f, this.SeaHorses, true);

                // and chomp...
                if(hit)
                {
                    // UpdateSeaHorses re-enables the bitten seahorse at the drop position on its
                    // next pass.
                    this.DisableEntity(hit);

                    //this has to be done since manual control of animations from outside of the character controller is disabled
                    //( btw it would also be interesting what would happen if it wasn't disabled... 
                    //...this also disables the commands below(!))
                    this.lanternAttraction = -1;
                    this.EndAnimations(this.Character);
                    this.Animate(this.Character, LanternFishAniBite);
                }
            }
        }
    }

    //not used
    #region kicks and rolls

    protected override bool UpdateCharacter_StartKick()
    {
        // Kicks never start, and the other kick hooks below do nothing.
        return false;
    }

    protected override void UpdateCharacter_HandleKickHit(Transform hit, Vector3 hitDir, float strength, float pseudoForceTimeOrZero)
    {
        return;
    }

    protected override void UpdateCharacter_EndKick(bool printScore)
    {
        return;
    }

    protected override void UpdateCharacter_HandleAlignment(bool clamp)
    {
        return;
    }

    #endregion    

    #region UpdateUI

    /// <summary>
    /// Builds the lives label: 0 or less shows LifeNone, below 1 shows LifeLittle, and otherwise
    /// the whole number of lives is shown with LifeOne for exactly 1 and LivesMany above that. So
    /// 1.1 reads as 1 with LifeOne, and 2.3 reads as 2 with LivesMany.
    /// </summary>
    private void UpdateUI()
    {
        this.GuiLives.text = this.lives <= 0 ?
            Localized.Get(ResItem.LifeNone) :
            (this.lives < 1 ? Localized.Get(ResItem.LifeLittle) :
            (Mathf.FloorToInt(this.lives).ToString() +
            (Mathf.FloorToInt(this.lives) == 1 ? " " + Localized.Get(ResItem.LifeOne) : " " + Localized.Get(ResItem.LivesMany))));
    }
    
    #endregion
    #region seahorses

    /// <summary>
    /// Moves the seahorses as a chain. The first one chases a point orbiting the platform center,
    /// each later one chases an offset from the seahorse before it, and any disabled seahorse is
    /// revived at the drop position.
    /// </summary>
    private void UpdateSeaHorses()
    {
        Vector3 resetPos = new Vector3(0, this.EntityDropHeight, 0);
        // A negative attraction, after a bite, mistake or timeout, sends the whole chain toward
        // the drop position above the center with a slow speed fade of 0.1.
        bool inhibitSeahorses = this.lanternAttraction < 0;

        float t = LevelTime * 0.5f;

        Vector3 horizIso = this.Character.localPosition;
        horizIso.y = 0;

        // The orbit radius is the character's horizontal distance scaled by the attraction clamped
        // to 0.6..1. At a distance of 9.42, an attraction of 0.3 gives about 5.65, while 1 gives
        // the full 9.42 and brings the orbit to the character.
        float whirlRadius = Mathf.Clamp(this.lanternAttraction, 0.6f, 1) * horizIso.magnitude;

        this.seahorseTightness = Mathf.MoveTowards(this.seahorseTightness, UnityEngine.Random.value, 1 * LevelDeltaTime);
        // With tightness in 0..1, the stretch lies in 0.3..2.3 and scales both the heading wobble
        // and the speed fade.
        float whirlStretch = inhibitSeahorses? 1 : 0.3f + this.seahorseTightness * 2;        

        float headingFade = 1.0f * whirlStretch;
        float speedFade = inhibitSeahorses? 0.1f : 1.0f * whirlStretch;

        if(this.SeaHorses.Length == 0)
        {
            return;
        }

        Transform first = this.SeaHorses[0];
        // The wobble is expressed in the first seahorse's local frame through
        // InverseTransformDirection and added to the orbit point.
        Vector3 target  = inhibitSeahorses? resetPos :
            (new Vector3(
            Mathf.Sin(t * 1) * whirlRadius,                     
            Mathf.Abs(Mathf.Sin(t * 0.5f)) * 2,
            Mathf.Cos(t * 1) * whirlRadius))                    
            + first.InverseTransformDirection(new Vector3(
                Mathf.Sin(t * 3) * headingFade,
                Mathf.Cos(t * 5) * headingFade,
                Mathf.Sin(t * 7) * -headingFade));

        for(int i = 0, ii = this.SeaHorses.Length; i < ii; i++)
        {
            Transform seaHorse = this.SeaHorses[i];

            //recycle ?
            if(!this.IsEntityEnabled(seaHorse))
            {
                this.EnableEntity(seaHorse);
                seaHorse.localPosition = resetPos;
            }

            // Keeps each target at or above the platform surface.
            target.y = Mathf.Max(target.y, this.GetPlatformSurface(target));

            this.StandardBehaviour_MoveTowards(seaHorse, target, ref this.seahorseSpeeds[i], speedFade, false, false, false);

            //point to anchor
            this.StandardBehaviour_RotateTowards(seaHorse, target - seaHorse.localPosition, true, false);
            
            this.Animate(seaHorse, SeaHorseAniSwim);
            
            // c spreads the wobble phase along the chain. With 4 seahorses, seahorse 0 uses π/2
            // and seahorse 3 uses 2π.
            float c = (float)(i + 1) / ii * PI2;
            // The next seahorse's target is this seahorse's new position plus the wobble, which
            // makes the chain follow its leader.
            target = seaHorse.localPosition + seaHorse.InverseTransformDirection(new Vector3(
                Mathf.Sin(c * 3) * headingFade,
                Mathf.Cos(c * 5) * headingFade,
                Mathf.Sin(c * 7) * -headingFade));
        }
    }
    
    #endregion
    #region sponges

    /// <summary>
    /// Eases each sponge toward its lit or dark look. Lit sponges emit bubbles, brighten to 3 at 30
    /// per second and stretch toward 1.05 × 1.3 × 1.05. Dark sponges fade to 0 at 5 per second and
    /// shrink back to scale 1.
    /// </summary>
    private void UpdateSponges()
    {
        for(int i = 0; i < 5; i++)
        {
            float brightness = this.spongeMats[i].GetFloat("_IllumScale");

            // A sponge is lit while LevelTime is before its stored end time, so writing a future
            // time lights it and writing 0 darkens it.
            bool on = this.spongeActivity[i] > LevelTime;

            #region bubbles

            if(this.spongeBubbles[i])
            {
                this.spongeBubbles[i].emit = on;
            }
            if(this.spongeBubbles2[i])
            {
                this.spongeBubbles2[i].emit = on;
            }

            #endregion
            #region material brightness und object scaling

            if (on)
            {
                this.spongeMats[i].SetFloat("_IllumScale", Mathf.MoveTowards(brightness, 3, LevelDeltaTime * 30));
                this.sponges[i].localScale = Vector3.MoveTowards(this.sponges[i].localScale, new Vector3(1.05f, 1.3f, 1.05f), LevelDeltaTime * 3);
            }
            else
            {
                this.spongeMats[i].SetFloat("_IllumScale", Mathf.MoveTowards(brightness, 0, LevelDeltaTime * 5));
                this.sponges[i].localScale = Vector3.MoveTowards(this.sponges[i].localScale, Vector3.one, LevelDeltaTime * 2);
            }
                                    
            #endregion
        }
    }

    #endregion
    #region sponge sequence

    /// <summary>
    /// Steps the coroutine by hand, once per NPC update, rather than starting it with
    /// StartCoroutine, so its waits only progress while the level updates NPCs. After it finishes,
    /// the next call starts a fresh round.
    /// </summary>
    private void UpdateSpongeSequencer()
    {
        if(this.spongeSequencer == null)
        {
            this.spongeSequencer = this.UpdateSpongeSequencer_Coroutine();
        }

        if(!this.spongeSequencer.MoveNext())
        {
            this.spongeSequencer = null;
        }
    }

    /// <summary>
    /// Runs one round: reset the sponges, pause, announce the count, play cnt random notes while
    /// recording them, wait for the answer, then score the round. cnt is the whole part of
    /// spongeTones (at least 3) plus its fraction times nextTripletIndex, rounded down, so at 4.5
    /// the indices 0, 1 and 2 give 4, 4 and 5 tones.
    /// </summary>
    private IEnumerator UpdateSpongeSequencer_Coroutine()
    {
        //how many tones to play? (good question :))
        int cnt = (int)Mathf.Max(3, this.spongeTones) + (int)((this.spongeTones - Mathf.Floor(this.spongeTones)) * this.nextTripletIndex);

        //reset speech indicators immediately
        for(int i = 0; i < 5; i++)
        {
            // All sponges go dark at once, so no sponge stays lit from the previous round.
            this.spongeActivity[i] = 0;
        }

        // spongesActive is set only on the second step, one frame after the round begins.
        yield return null;                
               
        this.spongesActive = true;

        #region pause #1

        float time = LevelTime + this.SequencePause / 2;
        // The first half of the pause also stretches while the character is dead, so the round
        // doesn't go on until revival.
        while(LevelTime < time || this.charDead)
        {
            yield return null;
        }

        // The announcement includes cnt so the player knows the number of tones in advance.
        this.PrintScore(this.Camera.camera.ScreenToWorldPoint(new Vector3(Screen.width / 2f - 32, Screen.height / 2f, this.PlatformSurfaceRadius)),
            new string[]{
                Localized.Get(ResItem.ToneAttention1), Localized.Get(ResItem.ToneAttention2), 
                Localized.Get(ResItem.ToneAttention3), Localized.Get(ResItem.ToneAttention4)
            }[UnityEngine.Random.Range(0, 4)] + " (" + cnt + ")", 20, UnityEngine.Color.blue);
        
        time = LevelTime + this.SequencePause / 2;
        while(LevelTime < time)
        {
            yield return null;
        }
               
        #endregion
               
        //reset former sequence
        this.spongeSequence.Clear();
        
        this.lastSequenceTones = cnt;
        // nextTripletIndex cycles 0, 1, 2 and chooses how much of spongeTones' fraction the next
        // round adds.
        this.nextTripletIndex = (this.nextTripletIndex + 1) % 3;
        
        #region sequence players

        for(int i = 0; i < this.lastSequenceTones; i++)
        {
            // Notes are drawn uniformly from 0 to 4 and may repeat.
            int note = UnityEngine.Random.Range(0, 5);            
                       
            float duration = UnityEngine.Random.Range(this.PlayDurationMin, this.PlayDurationMax);
            time = LevelTime + duration;
            this.spongeSequence.Add(note);

            this.PrintScore(this.sponges[note].position, (i + 1).ToString(), 30, LanternColors[note]);            
            
            // The sponge stays lit for the note's duration of 0.2 to 1 second, followed by a
            // silent gap of 0.5 to 1 second.
            this.spongeActivity[note] = time;
            this.PlaySound(this.SfxSpongeTones[note], 1.0f, 1.0f);

            while(LevelTime < time)
            {
                yield return null;
            }
            
            duration = UnityEngine.Random.Range(this.PlayPauseMin, this.PlayPauseMax);
            time = LevelTime + duration;
                        
            while(LevelTime < time)
            {
                yield return null;
            }
        }

        #endregion

        //stop active condition
        this.spongesActive = false;

        #region result

        //give user time to repeat the sequence
        time = LevelTime + this.spongeSequence.Count * this.ReplayTimePerTone;

        //...and wait
        while(LevelTime < time && this.spongeSequence.Count > 0)
        {
            // The player gets ReplayTimePerTone seconds per tone, for example 8 seconds for 4
            // tones. The wait ends early once the list is empty, either from all correct taps or
            // from a wrong tap that cleared it.
            yield return null;
        }

        //if user couldn't remember / respond sequence, take some handling actions
        if(this.spongeSequence.Count > 0)
        {
            // Pending notes mean time ran out. This branch is tested first, so a timeout is never
            // scored as a mistake.
            this.PlaySound(this.SfxTimeout, 1.0f, 1.0f);
            this.PrintScore(this.Camera.camera.ScreenToWorldPoint(new Vector3(Screen.width / 2f - 32, Screen.height / 2f, this.PlatformSurfaceRadius)),
                Localized.Get(ResItem.ToneTimeout), 30, Color.red);

            // Scaling keeps the sign, so seahorses already sent away stay away.
            this.lanternAttraction *= this.LanternAttractionDecreaseTimeout;
            this.spongeTones = Mathf.Max(3, this.spongeTones - this.SubtractTonesStepIfTimeout);
            
            // The streak and the triplet cycle restart, so the next round's count is just the
            // whole part of spongeTones.
            this.nextTripletIndex = 0;
            this.consecutiveSequences = 0; ;

            if(this.lives <= this.SubtractLifeIfTimeout)
            {
                this.lives = 0;
                this.EndGame();//game over
            }
            else
            {
                this.lives -= this.SubtractLifeIfTimeout;
            }
            this.UpdateUI();//refresh ui
        }
        else if(this.lanternAttraction == -1)//in case of wrong note...
        {
            // Reached with every note answered and lanternAttraction at exactly -1, the value
            // OnGUI sets on a wrong or invalid tap. OnGUI already took the life there, so this
            // branch only shortens later rounds.
            this.PlaySound(this.SfxBuzzer, 1.0f, 1.0f);
            this.spongeTones = Mathf.Max(3, this.spongeTones - this.SubtractTonesStepIfIncorrect);
            
            this.nextTripletIndex = 0;
            this.consecutiveSequences = 0;
        }
        else//everything alright
        {
            // Success lengthens later rounds by 0.3 tones and extends the streak before the stats
            // are reported.
            this.PlaySound(this.SfxSuccess, 1.0f, 1.0f);
            this.spongeTones += this.AddTonesStepIfCorrect;
            this.consecutiveSequences++;
            this.UpdateCustomStats();
            this.lives += this.LifeGainPerSequenceIfCorrect;
            this.UpdateUI();//refresh ui
        }
        
        #endregion
    }
    #endregion
    #region misc

    /// <summary>
    /// Exposes each seahorse as a custom entity; the nested loop over an array of arrays lets
    /// further entity arrays be added to the list.
    /// </summary>
    protected override IEnumerable<Transform> LevelCustomEntities
    {
        get
        {
            foreach (Transform[] entityArray in new Transform[][]{this.SeaHorses})
            {
                foreach (Transform entity in entityArray)
                {
                    yield return entity;
                }
            }
        }
    }

    /// <summary>
    /// Every custom entity, meaning each seahorse, is also reported as an enemy entity.
    /// </summary>
    protected override IEnumerable<Transform> LevelCustomEnemyEntities
    {
        get
        {
            return this.LevelCustomEntities;
        }
    }

    /// <summary>
    /// Does nothing unless the character is dead. Dropping the sequencer makes the next update
    /// start a new round from the beginning, and resetting turbulenceSpot to 0 puts the spawn point
    /// at angle 0 before the base revival runs.
    /// </summary>
    public override void ReviveCharacter()
    {
        if (!this.charDead)
        {
            return;
        }

        //sociable as seahorses are, here, anyone is invited to a new attempt :)        
        this.spongeSequencer = null;        
        this.turbulenceSpot = 0;
        

        base.ReviveCharacter();
    }
    #endregion
    #endregion
    #endregion
}
