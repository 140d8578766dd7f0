/*
 * Keeps per-entity bookkeeping keyed by Transform instance id: disposal deadlines, ice-block and
 * fire children with their end times, forces and timed events. Enabling an entity cancels a
 * pending disposal. Disabling also strips its ice, fire, animations, force and timed events.
 * CheckEntityEvent is the shared timer state machine: flags decide whether an event is started,
 * ended or restarted, and the caller gets back a TimedEventState. Random events use the same
 * machine with Platform as owner, so their timers sit beside the entity events.
 */
using UnityEngine;
using System.Collections.Generic;

public abstract partial class LevelControlBase : MonoBehaviour
{
	//-------------------------------------------------------------------------
	#region Level Entity Helpers
	//---------------------------------------------------------------------
	// level entity management
	public bool IsEntityEnabled(Transform entity)
	{
		// Unity's bool conversion makes a null or destroyed Transform count as disabled.
		return (entity && entity.gameObject.active);
	}
	public bool IsEntityDisposing(Transform entity)
	{
		return (disposingEntities.ContainsKey(entity.GetInstanceID()));
	}
	public virtual void EnableEntity(Transform entity)
	{
		var go = entity.gameObject;
		int instanceId = entity.GetInstanceID();
		// Only a real inactive-to-active switch ends animations and drops timed events, so a
		// respawned entity starts with fresh timers; an already active entity keeps its events.
		if (go.active == false)
		{
			EndAnimations(entity);
			go.SetActiveRecursively(true);
			timedEvents.Remove(instanceId); // important for respawning...
		}
		// Done in both cases, so enabling always cancels a disposal started by RegisterDisposal.
		disposingEntities.Remove(instanceId);
	}
	public virtual void DisableEntity(Transform entity)
	{
		int instanceId = entity.GetInstanceID();
		// Reparenting the Character to Platform first keeps it from being deactivated along with
		// the entity's hierarchy.
		if (Character.parent == entity)
			Character.parent = Platform;
		Unfreeze(entity);
		Extinguish(entity);
		EndAnimations(entity);
		var go = entity.gameObject;
		if (go.active == true)
			go.SetActiveRecursively(false);
		disposingEntities.Remove(instanceId);
		forces.Remove(instanceId);
		timedEvents.Remove(instanceId);
	}

	/// <summary>
	/// Works in two phases. The first call for an entity only records the deadline LevelTime +
	/// timeout and returns false. Later calls return false until LevelTime passes that deadline,
	/// then disable the entity and return true. Example: first call at LevelTime 10 with timeout 3
	/// gives deadline 13; a call at 13.1 disables. The timeout passed on later calls is ignored.
	/// </summary>
	public bool RegisterDisposal(Transform entity, float timeout)
	{
		int instanceId = entity.GetInstanceID();
		if (disposingEntities.ContainsKey(instanceId))
		{
			if (LevelTime > disposingEntities[instanceId])
			{
				DisableEntity(entity);
				return true;
			}
		}
		else
			disposingEntities[instanceId] = LevelTime + timeout;
		return false;
	}
	#endregion

    //-------------------------------------------------------------------------
    // generalized states
    //---------------------------------------------------------------------
    #region Generalized States
    public void Freeze(Transform entity, float time)
    {
        // An entity that is already frozen returns here, so a second Freeze does not extend the
        // stored end time.
        int instanceId = entity.GetInstanceID();
        if (iceBlocks.ContainsKey(instanceId))
            return;
        GameObject iceBlock = (GameObject)Instantiate(
            IceBlockPrototype, entity.localPosition, Quaternion.AngleAxis(Random.value * 360.0f, Vector3.up));
        Transform iceBlockTransform = iceBlock.transform;
        iceBlockTransform.parent = entity;
        iceBlocks[instanceId] = iceBlockTransform;
        freezeTimes[instanceId] = LevelTime + time;
        EnableEntity(iceBlockTransform);
        EndAnimations(entity);
        PlaySound(SfxItemFreeze, 1.0f, 1.0f);
        if (ItemFreeze)
        {
            ItemFreeze.transform.localPosition = entity.localPosition + new Vector3(0, 0.75f, 0);
            ItemFreeze.Emit();
        }
        // remove from collectable items list
        int idx;
        // The bonus arrays are searched in this order and only the first match is marked Frozen;
        // an entity in none of them is only encased.
        if ((idx = System.Array.IndexOf(Stars, entity)) != -1) starStates[idx] = BonusState.Frozen;
        else if ((idx = System.Array.IndexOf(Clocks, entity)) != -1) clockStates[idx] = BonusState.Frozen;
        else if ((idx = System.Array.IndexOf(Hearts, entity)) != -1) heartStates[idx] = BonusState.Frozen;
        else if ((idx = System.Array.IndexOf(Presents, entity)) != -1) presentStates[idx] = BonusState.Frozen;
    }
    public void Unfreeze(Transform entity)
    {
        int instanceId = entity.GetInstanceID();
        // Without an ice block nothing happens, not even the sound.
        if (!iceBlocks.ContainsKey(instanceId))
            return;
        Transform iceBlock = iceBlocks[instanceId];
        // The ice block is disabled before it is destroyed, and only then are both dictionary
        // entries removed.
        DisableEntity(iceBlock);
        Destroy(iceBlock.gameObject);
        iceBlocks.Remove(instanceId);
        freezeTimes.Remove(instanceId);
        PlaySound(SfxItemUnfreeze, 1.0f, 1.0f);
        if (ItemFreeze)
        {
            ItemFreeze.transform.localPosition = entity.localPosition + new Vector3(0, 0.75f, 0);
            ItemFreeze.Emit();
        }
        // make collectable again
        int idx;
        // Restores Collectable whatever state the bonus had before it was frozen.
        if ((idx = System.Array.IndexOf(Stars, entity)) != -1) starStates[idx] = BonusState.Collectable;
        else if ((idx = System.Array.IndexOf(Clocks, entity)) != -1) clockStates[idx] = BonusState.Collectable;
        else if ((idx = System.Array.IndexOf(Hearts, entity)) != -1) heartStates[idx] = BonusState.Collectable;
        else if ((idx = System.Array.IndexOf(Presents, entity)) != -1) presentStates[idx] = BonusState.Collectable;
    }
    public bool IsFrozen(Transform entity)
    {
        return (iceBlocks.ContainsKey(entity.GetInstanceID()));
    }
    /// <summary>
    /// Returns false and leaves the stored burn end time unchanged when a fire already exists.
    /// Unlike Freeze, it neither ends animations nor changes bonus states.
    /// </summary>
    public bool Burn(Transform entity, float time)
    {
        int instanceId = entity.GetInstanceID();
        if (fires.ContainsKey(instanceId))
            return false;
        GameObject fire = (GameObject)Instantiate(
            FirePrototype, entity.localPosition, Quaternion.AngleAxis(Random.value * 360.0f, Vector3.up));
        Transform fireTransform = fire.transform;
        fireTransform.parent = entity;
        fires[instanceId] = fireTransform;
        burnTimes[instanceId] = LevelTime + time;
        EnableEntity(fireTransform);
        PlaySound(SfxItemBurn, 1.0f, 1.0f);
        return true;
    }
    /// <summary>
    /// The return value tells the caller whether a fire was actually removed.
    /// </summary>
    public bool Extinguish(Transform entity)
    {
        int instanceId = entity.GetInstanceID();
        if (!fires.ContainsKey(instanceId))
            return false;
        Transform fire = fires[instanceId];
        DisableEntity(fire);
        Destroy(fire.gameObject);
        fires.Remove(instanceId);
        burnTimes.Remove(instanceId);
        PlaySound(SfxItemExtinguish, 1.0f, 1.0f);
        return true;
    }
    public bool IsBurning(Transform entity)
    {
        return (fires.ContainsKey(entity.GetInstanceID()));
    }
    #endregion

    //-------------------------------------------------------------------------
    #region Entity Events
    //---------------------------------------------------------------------
    public TimedEventState CheckEntityEvent(Transform entity, EventCode eventCode, TimedEventFlags flags, float totalTime = 0f)
    {
        // With interval start 0 and length totalTime, the interval covers the whole event.
        return CheckEntityEvent(entity, eventCode, flags, totalTime, 0, totalTime);
    }
    public TimedEventState CheckEntityEvent(Transform entity, EventCode eventCode, TimedEventFlags flags, float totalTime,
        float intervalStartTime, float intervalLength)
    {
        // Events are stored per instance id, then per event code. Without StartIfNew, an unknown
        // entity or event code yields NotStarted and nothing is created.
        var instanceId = entity.GetInstanceID();

        // entry for new entities
        Dictionary<EventCode, TimedEvent> events;
        if (!timedEvents.ContainsKey(instanceId))
        {
            if ((flags & TimedEventFlags.StartIfNew) == TimedEventFlags.StartIfNew)
            {
                timedEvents[instanceId] = events = new Dictionary<EventCode, TimedEvent>(1);
				// timedEventsLastTime is created once and never removed here, so it still records
				// the LevelTime of each event's last start after the event itself ends.
				if (!timedEventsLastTime.ContainsKey(instanceId))
					timedEventsLastTime[instanceId] = new Dictionary<EventCode, float>(1);
			}
            else
            {
                return TimedEventState.NotStarted;
            }
        }
        else
        {
            events = timedEvents[instanceId];
        }

        // start new event timer
        if (!events.ContainsKey(eventCode))
        {
            if ((flags & TimedEventFlags.StartIfNew) == TimedEventFlags.StartIfNew)
            {
                events[eventCode] = new TimedEvent(totalTime, intervalStartTime, intervalLength);
				timedEventsLastTime[instanceId][eventCode] = LevelTime;
                return TimedEventState.Started;
            }
            else
            {
                return TimedEventState.NotStarted;
            }
        }

        // update existing event
        var evt = events[eventCode];
        var state = evt.State;
        // EndIfExisting ends unconditionally, EndIfExpired only in state Expired, and
        // EndIfInInterval only in state InInterval. If RestartIfExpired is also set, the event is
        // replaced and Started is returned, even when the end came from EndIfExisting or
        // EndIfInInterval.
        if ((flags & TimedEventFlags.EndIfExisting) == TimedEventFlags.EndIfExisting ||
            ((flags & TimedEventFlags.EndIfExpired) == TimedEventFlags.EndIfExpired && state == TimedEventState.Expired) ||
            ((flags & TimedEventFlags.EndIfInInterval) == TimedEventFlags.EndIfInInterval &&	state == TimedEventState.InInterval	))
        {
            // reactivate again?
            if ((flags & TimedEventFlags.RestartIfExpired) == TimedEventFlags.RestartIfExpired)
            {
                events[eventCode] = new TimedEvent(totalTime, intervalStartTime, intervalLength);
				timedEventsLastTime[instanceId][eventCode] = LevelTime;
				return TimedEventState.Started;
            }
            // finish event
            else
            {
                // Removing the last event drops the whole entity entry, so the next check needs
                // StartIfNew again. Expired is returned even when the event was cut short.
                if (events.Count == 1)
                    timedEvents.Remove(instanceId);
                else
                    events.Remove(eventCode);
                return TimedEventState.Expired;
            }
        }
        else if (state == TimedEventState.Expired && (flags & TimedEventFlags.RestartIfExpired) == TimedEventFlags.RestartIfExpired)
        {
            // override with new time value
            events[eventCode] = new TimedEvent(totalTime, intervalStartTime, intervalLength);
            timedEventsLastTime[instanceId][eventCode] = LevelTime;
            return TimedEventState.Started;
        }
        else
        {
            // Otherwise the event is reported as it is; an expired event stays stored until a flag
            // ends it.
            return state;
        }

    }

    public void EndEntityEvent(Transform entity, EventCode eventCode)
    {
        // EndIfExisting without RestartIfExpired removes the event; if there is no such event,
        // nothing changes.
        CheckEntityEvent(entity, eventCode, TimedEventFlags.EndIfExisting, 0);
    }

    public void EndEntityEventInterval(Transform entity, EventCode eventCode)
    {
        var instanceId = entity.GetInstanceID();
        if (!timedEvents.ContainsKey(instanceId))
            return;
        var events = timedEvents[instanceId];
        if (!events.ContainsKey(eventCode))
            return;
        var evt = events[eventCode]; 
        // An active event is replaced by one lasting only its remaining time, with interval start
        // and length 0. Example: EndTime 20 at LevelTime 12 gives a new total of 8. Events in
        // AfterInterval or Expired are left as they are.
        switch (evt.State)
        {
            case TimedEventState.Started:
            case TimedEventState.BeforeInterval:
            case TimedEventState.InInterval:
				// set new length & interval
				events[eventCode] = new TimedEvent(evt.EndTime - LevelTime, 0, 0);
				break;
        }
    }
    #endregion

    //-------------------------------------------------------------------------
    #region Random Events
    //---------------------------------------------------------------------
    public bool CheckRandomEvent(EventCode eventCode, float occurenceTime)
    {
		// random events should be associated with the level
		var instanceId = Platform.GetInstanceID();
		// first event should occur earlier
		if (!timedEventsLastTime.ContainsKey(instanceId) || !timedEventsLastTime[instanceId].ContainsKey(eventCode))
			return CheckRandomEvent(eventCode, occurenceTime * 0.1f, occurenceTime * 0.5f);
		else
			return CheckRandomEvent(eventCode, occurenceTime *0.5f, occurenceTime);
    }
    /// <summary>
    /// The first check uses no flags, so it only reads the state. An expired pause sets occurred;
    /// the second call then removes that pause via EndIfExpired and returns true. The call after
    /// that sees NotStarted and starts a new pause of Random.Range(minPause, maxPause) scaled by
    /// easing. The occurrenceTime overload chooses its shorter first range by whether
    /// timedEventsLastTime already holds this code for Platform.
    /// </summary>
    public bool CheckRandomEvent(EventCode eventCode, float minPause, float maxPause)
    {
        var evtState = CheckEntityEvent(Platform, eventCode, TimedEventFlags.None, 0);
        bool occurred;
        if ((occurred = (evtState == TimedEventState.Expired)) || evtState == TimedEventState.NotStarted)
        {
            CheckEntityEvent(Platform, eventCode, TimedEventFlags.StartIfNew | TimedEventFlags.EndIfExpired,
                             Random.Range(minPause * easing, maxPause * easing));
        }
        return occurred;
    }
    #endregion
}
