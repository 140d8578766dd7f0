/*
 * Gates timed and quest-driven random events, runs delayed callbacks as coroutines, and keeps
 * per-entity animation requests, sound playback, pushing forces, platform physics and spatial
 * lookups for a level controller. The animation methods mostly record wishes in tables keyed by
 * the entity's instance ID and raise animationsChanged; only EndAnimations touches the Animation
 * component directly. An entity must pass through RegisterForAnimation before Animate has any
 * effect. ApplyPlatformPhysics moves an entity each frame by slide, fall or surface alignment, and
 * feeds AnnouncePlatformMass, which adds to platformMassCenterOffset. The entity enumerations and
 * spatial queries share one activity filter: IsEntityEnabled and not IsEntityDisposing.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

public abstract partial class LevelControlBase
{
    /// <summary>
    /// Derives a pause range from one occurrence time. If no entry for this event exists yet under
    /// the platform's instance ID, the range is 10%–50% of occurenceTime; after that it is
    /// 50%–100%. Example: occurenceTime 20 gives 2..10 the first time and 10..20 afterwards.
    /// </summary>
    public bool CheckRandomEvent(EventCode eventCode, float occurenceTime, QuestEntityType questEntityType, IEnumerable<Transform> checkAvailability = null)
    {
        // Random events are tracked under the Platform's instance ID, the same key
        // ResetEventTimeout passes to EndEntityEvent.
        int instance = Platform.GetInstanceID();
        return CheckRandomEvent(eventCode,
            !(this.timedEventsLastTime.ContainsKey(instance) && this.timedEventsLastTime[instance].ContainsKey(eventCode))
                ? occurenceTime * 0.1f
                : occurenceTime / 2,
            !(this.timedEventsLastTime.ContainsKey(instance) && this.timedEventsLastTime[instance].ContainsKey(eventCode))
                ? occurenceTime * 0.5f
                : occurenceTime, questEntityType, checkAvailability);
    }

    /// <summary>
    /// Returns true without any timing check when a quest is active and its current item matches
    /// questEntityType. Otherwise it defers to the three-argument timed check.
    /// </summary>
    public bool CheckRandomEvent(EventCode eventCode, float minPause, float maxPause, QuestEntityType questEntityType, IEnumerable<Transform> checkAvailability)
    {
        bool forceOccurence = questEntityType != QuestEntityType.Off
                              && this.QuestActive
                              && this.QuestCurrentItem == questEntityType;

        // A forced occurrence is cancelled as soon as one listed entity is already enabled and not
        // disposing, so the quest does not spawn another while one exists. With checkAvailability
        // null the force always stands.
        if (forceOccurence && checkAvailability != null)
        {
            // check if entities can occur at at all - if not we are forced to do other things ;-)
            foreach (var entity in checkAvailability)
            {
                if (this.IsEntityEnabled(entity) && !this.IsEntityDisposing(entity))
                {
                    forceOccurence = false;
                    break;
                }
            }
        }
        // Short-circuit: when forced, the timed overload is not called, so its timing state stays
        // untouched.
        return forceOccurence
            || this.CheckRandomEvent(eventCode, minPause, maxPause);
    }

    /// <summary>
    /// Stop a random event, so a new one may occure sooner. This method can be used if you know, that a random event
    /// will not lead into a game situation, where there a no other random event available.
    /// If event is in progress it's not expired any more, the event is regular executed, but the time until next one
    /// can occur will be calculated new.
    /// </summary>
    public void ResetEventTimeout(EventCode eventCode)
    {
        // Uses the Platform as the entity key, matching how CheckRandomEvent records random
        // events.
        this.EndEntityEvent(this.Platform, eventCode);
    }

    /// <summary>
    /// Checks if time has changed enough to be regarded as a new interval
    /// </summary>
    public static bool CheckInterval(ref float lastTime, float interval)
    {
        // Strictly greater: with lastTime 10 and interval 2, LevelTime 12 returns false, while
        // 12.1 returns true and stores 12.1 as the new lastTime.
        if (LevelTime - lastTime > interval)
        {
            lastTime = LevelTime;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Runs code after timeout seconds on a coroutine of this component. Unity's WaitForSeconds
    /// uses scaled time, and the callback does not run if the coroutine is stopped with this
    /// object.
    /// </summary>
    public void RegisterTimeout(float timeout, System.Action code)
    {
        StartCoroutine(this.RegisterTimeout_Impl(timeout, code));
    }

    private IEnumerator RegisterTimeout_Impl(float timeout, System.Action code)
    {
        // With timeout 0 or less there is no yield before code(). Unity then runs the callback
        // inside the StartCoroutine call itself.
        if (timeout > 0)
        {
            yield return new WaitForSeconds(timeout);
        }
        code();

        yield break;
    }

    public void StartAsync(System.Action code)
    {
        // A zero timeout means the coroutine reaches code() before its first yield. The callback
        // therefore executes during this call.
        StartCoroutine(this.RegisterTimeout_Impl(0, code));
    }

    public void Animate(Transform entity, AnimationDefinition animation)
    {
        this.Animate(entity, animation, 1.0f);
    }

    /// <summary>
    /// Strength grows with any active force: 1 + clamp(magnitude / 20, 0, 2), a range of 1..3.
    /// Example: magnitude 10 gives 1.5 and magnitude 60 gives 3. With no force it is 1.
    /// </summary>
    public void Animate(Transform entity, AnimationDefinition animation, float speed)
    {
        var force = this.GetForce(entity);
        this.Animate(entity, animation, speed,
            force != null ? (1.0f + Mathf.Clamp(force.CurrentForce.magnitude / 20.0f, 0.0f, 2.0f)) : 1.0f);
    }

    /// <summary>
    /// Keeps two slots per entity. newAnimations holds the wanted animation and queuedAnimations
    /// holds a fallback. A request of lower priority than the current one only competes for the
    /// queue slot. An equal or higher one takes over, and the displaced animation moves into the
    /// queue. Example: Walk (1) is current and Jump (3) arrives, so Jump becomes new and Walk is
    /// queued.
    /// </summary>
    public void Animate(Transform entity, AnimationDefinition animation, float speed, float strength)
    {
        if (animation == null)
            return;

        int entityId = entity.GetInstanceID();

        if (this.animations.ContainsKey( entityId )) {
            // The direct indexer relies on RegisterForAnimation having created the newAnimations
            // entry together with the animations entry.
            var oldAnim = this.newAnimations[ entityId ];
            if (oldAnim == null)
            {
                this.newAnimations[entityId] = animation;
                this.animationsChanged = true;
            }
            else if (!oldAnim.Equals(animation))
            {
                // The flag is raised even if the lower-priority request below ends up stored
                // nowhere.
                animationsChanged = true;
              
                // Lower priority than the current one is only queued if the queue is empty or the
                // request is at least as important as the queued one. Example: Jump current, Walk
                // (1) queued, Idle (0) requested: Idle is dropped.
                if( animation.Priority < oldAnim.Priority )
                {
                    var queuedAnim = this.queuedAnimations[entityId];
                    if (queuedAnim == null)
                    {
                        this.queuedAnimations[entityId] = animation;
                    }
                    else if (!queuedAnim.Equals(animation) && animation.Priority >= queuedAnim.Priority)
                    {
                        this.queuedAnimations[entityId] = animation;
                    }
                }
                else
                {
                    this.newAnimations[entityId] = animation;
                    this.queuedAnimations[entityId] = oldAnim;

                    animationsChanged = true;
                }
            }
            else if (!animations[entityId].isPlaying)
            {
                // repeat animation if it has been deleted by the entity
                animationsChanged = true;
            }
            
            // Speeds and strengths are stored as absolute values per entity and per definition,
            // even for requests that were queued or dropped. The flag is raised only when a stored
            // value actually differs, so repeating identical calls each frame causes no change.
            float newSpeed = Mathf.Abs(speed);
            if (!this.animationSpeeds[entityId].ContainsKey(animation) || this.animationSpeeds[entityId][animation] != newSpeed)
            {
                this.animationsChanged = true;
                this.animationSpeeds[entityId][animation] = newSpeed;
            }

            float newStrength = Mathf.Abs(strength);
            if (!this.animationStrengths[entityId].ContainsKey(animation) || this.animationStrengths[entityId][animation] != newStrength)
            {
                this.animationsChanged = true;
                this.animationStrengths[entityId][animation] = newStrength;
            }
        }
        else
        {
            // Reached for entities never registered, or registered without any Animation
            // component, because only then is the animations entry missing.
            this.LogDebugOnce("Missing animation component on '" + entity.name + "' or not a registered entity (use RegisterForAnimation for custom entities to use with animation system).");
        }
    }

    public void EndAnimations(Transform entity)
    {
        this.EndAnimations( entity, false );
    }

    /// <summary>
    /// Unless queueOnly, every state on the entity's own Animation is switched to play once at
    /// speed 100 with autoplay off. Running clips then end almost at once instead of being cut. All
    /// the entity's sounds are also stopped. Pending and queued requests are always cleared.
    /// </summary>
    public void EndAnimations(Transform entity, bool queueOnly)
    {
        Animation animation = entity.animation;
        if (!queueOnly)
        {
            if (animation)
            {
                animation.playAutomatically = false;
                foreach (AnimationState state in animation)
                {
                    state.wrapMode = WrapMode.Once;
                    state.speed = 100;
                }
            }
            this.StopSound(entity);
        }

        var entityId = entity.GetInstanceID();

        if (!queueOnly)
        {
            // The active animation is forgotten only on a full end; queueOnly keeps whatever is
            // currently playing.
            this.activeAnimations[entityId] = null;
        }
        this.newAnimations[entityId] = null;
        this.queuedAnimations[entityId] = null;
        this.animationsChanged = true;
    }

    /// <summary>
    /// The entity is always recorded. The animation tables are created only when an Animation
    /// exists on the entity or one of its children. Registering again resets stored speeds and
    /// strengths and clears pending requests.
    /// </summary>
    public void RegisterForAnimation(Transform entity)
    {
        int entityId = entity.GetInstanceID();
        
        this.entities[entityId] = entity;

        Animation anim = entity.animation;
        if (!anim)
        {
            anim = entity.GetComponentInChildren<Animation>();
        }
        if (anim)
        {
            this.animations[entityId] = anim;
            this.animationSpeeds[entityId] = new Dictionary<AnimationDefinition, float>(16);
            this.animationStrengths[entityId] = new Dictionary<AnimationDefinition, float>(16);
            this.newAnimations[entityId] = null;
            this.queuedAnimations[entityId] = null;
        }
    }

    /// <summary>
    /// Drops the entity from every per-entity animation table so stale instance IDs do not linger.
    /// </summary>
    public void UnregisterForAnimation(Transform entity)
    {
        int entityId = entity.GetInstanceID();
        this.entities.Remove(entityId);
        this.animations.Remove(entityId);
        this.animationSpeeds.Remove(entityId);
        this.animationStrengths.Remove(entityId);
        this.newAnimations.Remove(entityId);
        this.queuedAnimations.Remove(entityId);
    }

    public AudioSource PlaySound(Transform on, AudioClip[] sounds, bool singleInstance = true, float volumeFactor = 1f, float pitchFactor = 1f)
    {
        // Returns null when sound effects are off, the game is paused, the character is dead, no
        // clips are given or the target is missing or inactive.
        if (!this.enabledSfx || this.paused || this.charDead || sounds == null || sounds.Length == 0
            || !on || !on.gameObject || !on.gameObject.active)
        {
            return null;
        }

        // Random.Range with integers excludes the upper bound, so any index 0..Length-1 can be
        // picked.
        AudioClip sound = sounds[sounds.Length == 1 ? 0 : UnityEngine.Random.Range(0, sounds.Length)];

        GameObject go = on.gameObject;
        if (!go)
        {
            return null;
        }

        // For single instances, an existing source on the entity or its children that already
        // holds any of these clips is reused instead of stacked. Its volume is updated, its pitch
        // is changed only for positive factors, and it is restarted if stopped.
        if (singleInstance)
        {
            foreach (var source in go.GetComponentsInChildren<AudioSource>())
            {
                if (Array.IndexOf(sounds, source.clip) != -1)
                {
                    source.volume = volumeFactor;
                    if (pitchFactor > 0)
                    {
                        source.pitch = pitchFactor;
                    }
                    if (!source.isPlaying)
                    {
                        source.enabled = true;
                        source.Play();
                    }
                    return source;
                }
            }
        }

        // The one-shot branch below plays through the entity's shared source without changing its
        // pitch. A fresh single instance or any non-default pitch therefore gets its own child
        // object, parented at the entity's origin so it follows the entity.
        if (singleInstance || pitchFactor != 1.0f)
        {
            go = new GameObject();
            go.transform.parent = on;
            go.transform.localPosition = Vector3.zero;
            var source = go.AddComponent<AudioSource>();
            source.clip = sound;
            source.volume = volumeFactor;
            // A pitchFactor of -1 means a random pitch between 0.8 and 1.5.
            source.pitch = pitchFactor == -1 ? UnityEngine.Random.Range(0.8f, 1.5f) : pitchFactor;
            source.ignoreListenerVolume = true;

            source.Play();
            // The object outlives the clip by a factor of two. At the lowest random pitch of 0.8
            // playback takes 1.25 times the clip length, still within that margin.
            Destroy( go, sound.length * 2 );

            return source;
        }
        else
        {
            // Plain repeated sounds share the entity's own AudioSource, added once on first use;
            // PlayOneShot lets clips overlap on it.
            var source = go.audio;
            if (!source)
            {
                source = go.AddComponent<AudioSource>();
            }
            source.ignoreListenerVolume = true;
            source.PlayOneShot( sound, volumeFactor );
            return source;
        }
    }

    public AudioSource PlaySound(Vector3 at, AudioClip[] sounds, float volumeFactor = 1f, float pitchFactor = 1f)
    {
        // Same gating as the entity variant, minus the target checks. Every call creates a new
        // temporary object at the world position.
        if (!this.enabledSfx || this.paused || this.charDead || sounds == null || sounds.Length == 0)
        {
            return null;
        }

        AudioClip sound = sounds[sounds.Length == 1 ? 0 : UnityEngine.Random.Range(0, sounds.Length)];

        var go = new GameObject();
        go.transform.position = at;
        var source = go.AddComponent<AudioSource>();
        source.clip = sound;
        source.volume = volumeFactor;
        source.pitch = pitchFactor == -1 ? UnityEngine.Random.Range(0.8f, 1.5f) : pitchFactor;
        source.ignoreListenerVolume = true;

        source.Play();
        Destroy( go, sound.length * 2 );

        return source;
    }

    protected AudioSource PlaySound(AudioClip[] sounds, float volumeFactor = 1f, float pitchFactor = 1f)
    {
        // Plays at the camera's position, so the sound is heard at full presence regardless of
        // where it happens in the level.
        return this.PlaySound(Camera.position, sounds, volumeFactor, pitchFactor);
    }

    public void StopSound(Transform on)
    {
        var go = on.gameObject;
        if (!go)
        {
            return;
        }

        // Stops every playing source under the entity. Sources on child objects have their whole
        // object destroyed, while a source on the entity itself is only stopped and kept for
        // reuse.
        foreach (var source in go.GetComponentsInChildren<AudioSource>())
        {
            if (source.isPlaying)
            {
                source.Stop();
                if (source.gameObject != go)
                {
                    Destroy( source.gameObject );
                }
            }
        }
    }

    public void StopSound(Transform on, AudioClip[] sounds)
    {
        if (sounds == null || sounds.Length == 0)
        {
            return;
        }

        var go = on.gameObject;
        if (!go)
        {
            return;
        }

        foreach (var source in go.GetComponentsInChildren<AudioSource>())
        {
            // Unlike the overload above, only the first playing source holding one of the given
            // clips is stopped, then the loop ends.
            if (source.isPlaying && Array.IndexOf(sounds, source.clip) != -1)
            {
                source.Stop();
                if (source.gameObject != go)
                {
                    Destroy( source.gameObject );
                }
                break;
            }
        }
    }

    protected virtual AudioClip[] CurrentMusic
    {
        get
        {
            // Quest music takes precedence over everything, including the death music below.
            if (this.QuestActive) return this.MusicQuest;

            if (this.charDead)
            {
                // Each listed game-over reason, including MissionWon, selects the game-over music.
                // Any other reason keeps the background music while dead.
                switch (this.lastDieReason)
                {
                    case DieReason.GameOver_Timeout:
                    case DieReason.GameOver_EssentialsLost:
                    case DieReason.GameOver_KilledByEnemy:
                    case DieReason.GameOver_SmashedByStone:
                    case DieReason.GameOver_MissionLost:
                    case DieReason.GameOver_HurtByEnemy:
                    case DieReason.GameOver_MissionWon:
                    case DieReason.GameOver_PlatformOverturned:
                        return this.MusicGameOver;
                        
                    default:
                        return this.MusicBackground;
                }
            }

            return this.MusicBackground;
        }
    }

    /// <summary>
    /// Applies a force on an entity.
    /// </summary>
    /// <returns>
    /// Entity force, this is a reference: subsequent ApplyForce calls updates this state.
    /// </returns>
    public EntityForce ApplyForce(Transform entity, Vector3 force, float constantTime = 0f)
    {
        EntityForce f;
        int instance = entity.GetInstanceID();
        // Forces on the same entity accumulate in one shared EntityForce. The constant phase only
        // ever extends: with the end at 12, LevelTime 10 and constantTime 1 it stays 12, while
        // constantTime 5 moves it to 15.
        if (this.forces.ContainsKey( instance ))
        {
            f = this.forces[instance];
            f.CurrentForce += force;
            f.ConstantEndTime = Mathf.Max( f.ConstantEndTime, (LevelTime + constantTime) );
        }
        else
        {
            this.forces[instance] = f = new EntityForce( entity, force, constantTime );
        }
        
        // A push shortens an active freeze to at most one second from now. Example: frozen until
        // 30 at LevelTime 10 becomes frozen until 11.
        if( this.freezeTimes.ContainsKey( instance ) )
        {
            this.freezeTimes[instance] = Mathf.Min(this.freezeTimes[instance], LevelTime + 1);
        }
        
        return f;
    }

    public EntityForce GetForce(Transform entity)
    {
        int instance = entity.GetInstanceID();
        // Null means no force. Animate and ApplyPlatformPhysics rely on that to treat the entity
        // as unpushed.
        return this.forces.ContainsKey(instance) ? this.forces[instance] : null;
    }

    public void StopForce(Transform entity)
    {
        this.forces.Remove(entity.GetInstanceID());
    }

    /// <summary>
    /// Lazy and unfiltered: the character first, then custom entities, then every bonus array,
    /// including disabled or disposing ones. Each enumeration reads the collections anew.
    /// </summary>
    public virtual IEnumerable<Transform> AllEntities
    {
        get
        {
            yield return this.Character;

            foreach (var e in this.LevelCustomEntities)
            {
                yield return e;
            }

            foreach (var list in new[] { this.Stars, this.Clocks, this.Hearts, this.Presents, this.Essentials })
            {
                foreach (var e in list)
                {
                    yield return e;
                }
            }
        }
    }

    /// <summary>
    /// The filtered view used as the default set for spatial queries and for spawn spacing.
    /// </summary>
    public virtual IEnumerable<Transform> ActiveEntities
    {
        get
        {
            foreach (var e in this.AllEntities)
            {
                if (this.IsEntityEnabled(e) && !this.IsEntityDisposing(e))
                {
                    yield return e;
                }
            }
        }
    }

    public virtual IEnumerable<Transform> ActiveBonusEntities
    {
        get
        {
            // Presents and Essentials are not part of this set; the WithPresents variant adds
            // presents.
            foreach (var collection in new[] { this.Stars, this.Clocks, this.Hearts }) // attention: Essentials are not included here
            {
                foreach (var e in collection)
                {
                    if (this.IsEntityEnabled(e) && !this.IsEntityDisposing(e))
                    {
                        yield return e;
                    }
                }
            }
        }
    }

    public virtual IEnumerable<Transform> ActiveBonusEntitiesWithPresents
    {
        get
        {
            foreach (var collection in new[] { this.Stars, this.Clocks, this.Hearts, this.Presents })
            {
                foreach (var e in collection)
                {
                    if (this.IsEntityEnabled(e) && !this.IsEntityDisposing(e))
                    {
                        yield return e;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The state arrays are read by the same index as their entity arrays, so each state array must
    /// be at least as long as its entity array. Only Collectable entries that are also enabled and
    /// not disposing are returned.
    /// </summary>
    public virtual IEnumerable<Transform> ActiveAvailableBonusEntities
    {
        get
        {
            for (int i = 0, l = this.Stars.Length;
                 i < l;
                 ++i)
            {
                if (this.starStates[i] == BonusState.Collectable)
                {
                    var e = this.Stars[i];
                    if (this.IsEntityEnabled(e) && !this.IsEntityDisposing(e))
                    {
                        yield return e;
                    }
                }
            }
            {
                for (int i = 0, l = this.Clocks.Length;
                     i < l;
                     ++i)
                {
                    if (this.clockStates[i] == BonusState.Collectable)
                    {
                        var e = this.Clocks[i];
                        if (this.IsEntityEnabled(e) && !this.IsEntityDisposing(e))
                        {
                            yield return e;
                        }
                    }
                }
            }
            {
                for (int i = 0, l = this.Hearts.Length;
                     i < l;
                     ++i)
                {
                    if (this.heartStates[i] == BonusState.Collectable)
                    {
                        var e = this.Hearts[i];
                        if (this.IsEntityEnabled(e) && !this.IsEntityDisposing(e))
                        {
                            yield return e;
                        }
                    }
                }
            }
        }
    }

    public virtual IEnumerable<Transform> ActiveAvailableBonusEntitiesWithPresents
    {
        get
        {
            foreach (var e in this.ActiveAvailableBonusEntities)
            {
                yield return e;
            }
            // Presents follow the other collectable bonuses, under the same state and activity
            // checks.
            for (int i = 0, l = this.Presents.Length;
                 i < l;
                 ++i)
            {
                if (this.presentStates[i] == BonusState.Collectable)
                {
                    var e = this.Presents[i];
                    if (this.IsEntityEnabled(e) && !this.IsEntityDisposing(e))
                    {
                        yield return e;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Frozen counterpart covering stars, clocks, hearts and presents. Essentials are added only
    /// while CharacterEssentialsActivated is set.
    /// </summary>
    public virtual IEnumerable<Transform> ActiveFrozenBonusEntities
    {
        get
        {
            for (int i = 0, l = this.Stars.Length;
                 i < l;
                 ++i)
            {
                if (this.starStates[i] == BonusState.Frozen)
                {
                    var e = this.Stars[i];
                    if (this.IsEntityEnabled(e) && !this.IsEntityDisposing(e))
                    {
                        yield return e;
                    }
                }
            }
            {
                for (int i = 0, l = this.Clocks.Length;
                     i < l;
                     ++i)
                {
                    if (this.clockStates[i] == BonusState.Frozen)
                    {
                        var e = this.Clocks[i];
                        if (this.IsEntityEnabled(e) && !this.IsEntityDisposing(e))
                        {
                            yield return e;
                        }
                    }
                }
            }
            {
                for (int i = 0, l = this.Hearts.Length;
                     i < l;
                     ++i)
                {
                    if (this.heartStates[i] == BonusState.Frozen)
                    {
                        var e = this.Hearts[i];
                        if (this.IsEntityEnabled(e) && !this.IsEntityDisposing(e))
                        {
                            yield return e;
                        }
                    }
                }
            }
            {
                for (int i = 0, l = this.Presents.Length;
                     i < l;
                     ++i)
                {
                    if (this.presentStates[i] == BonusState.Frozen)
                    {
                        var e = this.Presents[i];
                        if (this.IsEntityEnabled(e) && !this.IsEntityDisposing(e))
                        {
                            yield return e;
                        }
                    }
                }
            }
            if (this.CharacterEssentialsActivated)
            {
                for (int i = 0, l = this.Essentials.Length;
                     i < l;
                     ++i)
                {
                    if (this.essentialStates[i] == BonusState.Frozen)
                    {
                        var e = this.Essentials[i];
                        if (this.IsEntityEnabled(e) && !this.IsEntityDisposing(e))
                        {
                            yield return e;
                        }
                    }
                }
            }
        }
    }

    public virtual IEnumerable<Transform> ActiveEnemyEntities
    {
        get
        {
            // Enemies come only from the level's custom enemy list, filtered for activity.
            var customEntities = this.LevelCustomEnemyEntities;
            foreach( var e in customEntities )
            {
                if (this.IsEntityEnabled(e) && !this.IsEntityDisposing(e))
                {
                    yield return e;
                }
            }
        }
    }

    public virtual IEnumerable<Transform> ActiveBodies
    {
        get
        {
            // The character is yielded unconditionally, without the activity filter applied to the
            // enemies.
            yield return this.Character;
            foreach( var e in this.ActiveEnemyEntities )
            {
                yield return e;
            }
        }
    }

    /// <summary>
    /// Plain lazy concatenation in argument order. Duplicates are kept and nothing is filtered
    /// here.
    /// </summary>
    public IEnumerable<Transform> EnumerateEntities(params IEnumerable<Transform>[] collections)
    {
        foreach (var collection in collections)
        {
            foreach (var entity in collection)
            {
                yield return entity;
            }
        }
    }

    public Transform SelectRandomAvailableEntity(params IEnumerable<Transform>[] collections)
    {
        return SelectRandomAvailableEntity(this.EnumerateEntities(collections));
    }

    /// <summary>
    /// Collects active entities first, then picks uniformly. An entity listed twice counts twice,
    /// which doubles its chance. Returns null when none is active.
    /// </summary>
    public Transform SelectRandomAvailableEntity(IEnumerable<Transform> collection)
    {
        var availableEntities = new List<Transform>(16);

        foreach (var e in collection)
        {
            if (this.IsEntityEnabled(e) && !this.IsEntityDisposing(e))
            {
                availableEntities.Add(e);
            }
        }

        if (availableEntities.Count == 0)
        {
            return null;
        }
        else if (availableEntities.Count == 1)
        {
            return availableEntities[0];
        }

        return availableEntities[UnityEngine.Random.Range(0, availableEntities.Count)];
    }

    /// <summary>
    /// Applies the platform physics to an entity by calculating its next position.
    /// </summary>
    /// <returns>
    /// <c>true</c> if entity is contact with platform surface, otherwise <c>false</c> when
    /// it still fells to the platform (but has not reached the surface yet).
    /// </returns>
    public bool ApplyPlatformPhysics(Transform entity)
    {
        // A mass of 0 never reaches the mass distribution, because AnnouncePlatformMass ignores
        // values of 0 or less.
        return this.ApplyPlatformPhysics(entity, 0.0f, false, false, false, Vector3.zero);
    }
    public bool ApplyPlatformPhysics(Transform entity, float massInPercent)
    {
        return this.ApplyPlatformPhysics(entity, massInPercent, false, false, false, Vector3.zero);
    }
    public bool ApplyPlatformPhysics(Transform entity, float massInPercent, bool clampToSurface)
    {
        return this.ApplyPlatformPhysics(entity, massInPercent, clampToSurface, false, false, Vector3.zero);
    }
    public bool ApplyPlatformPhysics(Transform entity, float massInPercent, bool clampToSurface, bool fixedNoSlide)
    {
        return this.ApplyPlatformPhysics(entity, massInPercent, clampToSurface, fixedNoSlide, false, Vector3.zero);
    }
    public bool ApplyPlatformPhysics(Transform entity, float massInPercent, bool clampToSurface, bool fixedNoSlide,
        bool putBackOnPlatformIfFalling)
    {
        return this.ApplyPlatformPhysics(entity, massInPercent, clampToSurface, fixedNoSlide, putBackOnPlatformIfFalling, Vector3.zero);
    }
    public bool ApplyPlatformPhysics(Transform entity, float massInPercent, bool clampToSurface, bool fixedNoSlide,
        bool putBackOnPlatformIfFalling, Vector3 offset)
    {
        // The offset is removed for all platform math and added back on write, so entities can be
        // simulated relative to a shifted origin.
        Vector3 localpos = entity.localPosition - offset;
        // Standing means: forced by putBackOnPlatformIfFalling, or clamped while the platform is
        // upright, sliding is allowed and the entity is at or below surface zero. A standing
        // entity is clipped back inside the radius instead of falling.
        bool isStandingOnPlatform = putBackOnPlatformIfFalling ||
                                    (clampToSurface && !this.platformOverturned && !fixedNoSlide && localpos.y <= 0);
        // Disposing entities always fall, even when inside the platform bounds.
        bool isFalling = (!isStandingOnPlatform && this.IsFallingFromPlatform(localpos)) ||
                         IsEntityDisposing(entity);

        // The character gets a grace period. Leaving the platform starts an ActionFallDown event,
        // and falling is held back until it expires unless a force is pushing it. Returning to the
        // platform ends the event so the next fall starts a fresh timeout.
        if ((this.CharacterFallTimeout > 0) && (entity == this.Character))
        {
            if (isFalling)
            {
                var state = this.CheckEntityEvent(this.Character, EventCode.ActionFallDown, TimedEventFlags.StartIfNew, this.CharacterFallTimeout);
                if (state != TimedEventState.Expired && this.GetForce(this.Character) == null)
                {
                    isFalling = false;
                }
            }
            else
            {
                this.EndEntityEvent(this.Character, EventCode.ActionFallDown);
            }
        }

        // Fixed entities ignore sliding. Everyone else drifts with the tilt while the platform is
        // overturned or sliding.
        if (!fixedNoSlide)
        {
            if (this.platformOverturned || this.Sliding)
            {
                localpos += CurrentPlatformSlide;
            }
        }

        if (isFalling)
        {
            // A fixed drop per second scaled by frame time. Example: EntityFallPerSec 10 and delta
            // 0.02 lower the entity by 0.2 per frame.
            localpos.y -= this.EntityFallPerSec * LevelDeltaTime;
        }
        else
        {
            // Only non-falling entities settle onto the surface. Those at or below height 0 count
            // toward the platform's mass balance.
            localpos = AlignOnPlatform(localpos, isStandingOnPlatform, false);
            if (localpos.y <= 0)
            {
                this.AnnouncePlatformMass(localpos, massInPercent);
            }
        }

        // apply - done!
        entity.localPosition = localpos + offset;

        // True means the entity is on or over the platform, false means it is falling away.
        return !isFalling;
    }

    public  Vector3 CurrentPlatformSlide
    {
        get
        {
            // Tilt about z pushes along -x and tilt about x along +z, proportionally to tilt / 90.
            // Example: tilt x 45, EntitySlidePerSec 4 and delta 0.5 move z by 1.
            return new Vector3(-this.platformCurrentTilt.z / 90f * this.EntitySlidePerSec * LevelDeltaTime, 0,
                this.platformCurrentTilt.x / 90f * this.EntitySlidePerSec * LevelDeltaTime);
        }
    }

    public void AnnouncePlatformMass(Vector3 localPos, float massInPercent)
    {
        // Non-positive masses and an overturned platform leave the mass center unchanged.
        if (massInPercent <= 0 || this.platformOverturned)
        {
            // does not influence mass distribution
            return;
        }
        // Each call only adds. The offset sums position times mass over every announcing entity,
        // so the same entity announcing twice counts twice.
        platformMassCenterOffset += localPos * massInPercent;
    }

    public virtual void OverturnPlatform(Vector3 dir)
    {
        // Runs once; later calls return before changing the mass center or replaying the sound.
        if (this.platformOverturned)
        {
            return;
        }
        // The mass center is pushed to the rim in the given direction. A zero direction normalizes
        // to zero and leaves it at the center.
        this.platformMassCenterOffset = dir.normalized * this.PlatformSurfaceRadius;
        this.platformOverturned = true;
        PlaySound(SfxPlatformOverturn, 1.0f, 1.0f);
    }

    /// <summary>
    /// Aligns (local) position on platform surface.
    /// </summary>
    public Vector3 AlignOnPlatform(Vector3 localPos, bool clipToBounds, bool stickOnSurface)
    {
        // Clamps only the horizontal part to the surface radius and keeps the height. The
        // sqrMagnitude check skips the clamp when the position is already at the center.
        if (clipToBounds)
        {
            // clip (keep) height
            float h = localPos.y;
            localPos.y = 0;

            if (localPos.sqrMagnitude > 0)
            {
                localPos = Vector3.ClampMagnitude(localPos, this.PlatformSurfaceRadius);
            }
            localPos.y = h;
        }
        float surfaceHeight = GetPlatformSurface(localPos);

        // get settle position
        if (localPos.y != surfaceHeight)
        {
            // Above the surface the entity sinks by one fall step per frame; below it, Max snaps
            // it up to the surface at once. Example: surface -0.5, step 0.2: y 2 becomes 1.8, y -1
            // becomes -0.5.
            localPos.y = stickOnSurface
                ? surfaceHeight
                : Mathf.MoveTowards(Mathf.Max(surfaceHeight, localPos.y), surfaceHeight,
                    this.EntityFallPerSec * LevelDeltaTime);
        }

        return localPos;
    }

    /// <summary>
    /// Gets the height of the platform surface at a local position in relation to the platform center.
    /// </summary>
    public float GetPlatformSurface(Vector3 localPos)
    {
        // The surface is a dome falling off with the fourth power of normalized distance: -r⁴ ×
        // falloff height. At half radius the drop is 0.0625 of the falloff height, at the rim and
        // beyond the full height.
        float lx = localPos.x / this.PlatformSurfaceRadius;
        float ly = localPos.z / this.PlatformSurfaceRadius;

        float lh = Mathf.Clamp01(Mathf.Sqrt(lx * lx + ly * ly));
        return (lh * lh * lh * lh) * -this.PlatformSurfaceFalloffHeight;
    }

    public bool IsFallingFromPlatform(Vector3 localPos)
    {
        float lx = localPos.x / this.PlatformSurfaceRadius;
        float ly = localPos.z / this.PlatformSurfaceRadius;
        // True outside the unit circle of normalized distance. Example: (0.8R, 0.8R) is about 1.13
        // radii out, so it falls even though both axes are within bounds.
        return lx > 1 || lx < -1 || ly > 1 || ly < -1 || Mathf.Sqrt(lx * lx + ly * ly) > 1;
    }

    public Vector3 GetRandomPlatformPosition(float unitRadiusFrom, float unitRadiusTo, float height = 0f)
    {
        Vector2 p = GetRandomCirclePosition(unitRadiusFrom, unitRadiusTo);
        // The two-dimensional circle sample is scaled by the surface radius and mapped to x and z,
        // with the given height.
        return new Vector3(p.x * this.PlatformSurfaceRadius, height, p.y * this.PlatformSurfaceRadius);
    }

    /// <summary>
    /// Gets a local space (object) position on the platform and above the surface.
    /// Used for spawning entities (e.g. bonus entities, coins).
    /// The height is the local y + base height.
    /// Coordinates are ranged from 0 &lt;= x &lt;= 1 (where 0 is the platform center and 1 is the max platform radius).
    /// </summary>
    /// <returns>
    /// The random platform spawn position.
    /// </returns>
    public virtual Vector3 GetRandomPlatformSpawnPosition(float unitRadiusFrom = 0f, float unitRadiusTo = 1f)
    {
        // randomise position, but try not to cover same space sections
        int attempts = 0;
        Vector3 pos;
        // Resamples while another active entity lies within 3 units. The post-increment allows at
        // most 11 samples, and the last one is kept even if still occupied.
        do
        {
            pos = GetRandomPlatformPosition(unitRadiusFrom, unitRadiusTo, 0.0f);
        } while (GetPlatformObjectAt(pos, 3.0f, ActiveEntities, false, null) && attempts++ < 10);

        // Spawns above the chosen spot at a random height between SpawnHeightFrom and
        // SpawnHeightTo times EntityDropHeight.
        return pos + new Vector3(0, UnityEngine.Random.Range(SpawnHeightFrom, SpawnHeightTo) * EntityDropHeight, 0);
    }

    public IEnumerable<Transform> GetPlatformObjectsAt(Vector3 surfacePos, float radius)
    {
        // checkActive is off because ActiveEntities is already filtered for activity.
        return GetPlatformObjectsAt(surfacePos, radius, ActiveEntities, false);
    }

    public IEnumerable<Transform> GetPlatformObjectsAt(Vector3 surfacePos, float radius,
                                                       IEnumerable<Transform> collection, bool checkActive = true)
    {
        // Compares local positions flattened to the x/z plane with a strict distance check. The
        // result is only meaningful for entities that share surfacePos's parent space. The search
        // is lazy, so it reflects positions at enumeration time.
        surfacePos.y = 0;
        float rSqr = radius * radius;

        foreach (var t in collection)
        {
            if (!t || (checkActive && !t.gameObject.active))
            {
                continue;
            }
            var localPos = t.localPosition;
            localPos.y = 0;
            if ((localPos - surfacePos).sqrMagnitude < rSqr)
            {
                yield return t;
            }
        }
    }

    public Transform GetPlatformObjectAt(Vector3 surfacePos, float radius)
    {
        // Returns the first match in collection order, or null when none is within radius.
        var etor = GetPlatformObjectsAt(surfacePos, radius).GetEnumerator();
        return etor.MoveNext() ? etor.Current : null;
    }

    public Transform GetPlatformObjectAt(Vector3 surfacePos, float radius, IEnumerable<Transform> collection,
                                         bool checkActive = false, Transform ignore = null)
    {
        var etor = GetPlatformObjectsAt(surfacePos, radius, collection, checkActive).GetEnumerator();
        // Skips only the ignored transform and returns the next match in order, so an entity can
        // search around itself without finding itself.
        if (ignore)
        {
            while (etor.MoveNext())
            {
                if (etor.Current != ignore)
                {
                    return etor.Current;
                }
            }
            return null;
        }
        return etor.MoveNext() ? etor.Current : null;
    }

    public IEnumerable<Transform> GetWorldObjectsAt(Vector3 wpos, float radius, bool ignoreHeight)
    {
        return GetWorldObjectsAt(wpos, radius, ignoreHeight, ActiveEntities, false);
    }

    public IEnumerable<Transform> GetWorldObjectsAt(Vector3 wpos, float radius, bool ignoreHeight,
                                                    IEnumerable<Transform> collection, bool checkActive)
    {
        // World-space variant. With ignoreHeight both points are flattened, so entities above or
        // below still count within the horizontal radius.
        float rSqr = radius * radius;

        if (ignoreHeight)
        {
            wpos.y = 0;
        }

        foreach (var t in collection)
        {
            if (!t || (checkActive && !t.gameObject.active))
            {
                continue;
            }
            var tpos = t.position;
            if (ignoreHeight)
            {
                tpos.y = 0;
            }
            if ((tpos - wpos).sqrMagnitude < rSqr)
            {
                yield return t;
            }
        }
    }

    public Transform GetWorldObjectAt(Vector3 wpos, float radius, bool ignoreHeight)
    {
        // First world-space match among active entities, or null.
        var etor = GetWorldObjectsAt(wpos, radius, ignoreHeight).GetEnumerator();
        return etor.MoveNext() ? etor.Current : null;
    }

    public Transform GetWorldObjectAt(Vector3 wpos, float radius, bool ignoreHeight, IEnumerable<Transform> collection,
                                      bool checkActive = false, Transform ignore = null)
    {
        // Same ignore handling as the platform-space variant, applied in world space.
        var etor = GetWorldObjectsAt(wpos, radius, ignoreHeight, collection, checkActive).GetEnumerator();
        if (ignore)
        {
            while (etor.MoveNext())
            {
                if (etor.Current != ignore)
                {
                    return etor.Current;
                }
            }
            return null;
        }
        return etor.MoveNext() ? etor.Current : null;
    }
}
