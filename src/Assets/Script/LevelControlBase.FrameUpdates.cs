/*
 * Each frame this code turns level state into screen output and advances the short-lived
 * simulation state. OnGUI eases the shown values for points, energy and essentials toward their
 * real values and draws floating energy-change labels, quest info, the target marker, the touch
 * controls and a warning overlay. The Update* methods tilt the platform from its mass-center
 * offset, orbit and shake the camera, run and prune entity forces, move bullets, end freeze and
 * burn effects, apply queued animations, and push registered decals into marker objects and
 * platform materials. UpdateDecals reads the per-frame registration counters and then sets them to
 * zero, and UpdatePlatformTilt clears the mass-center offset unless the platform is overturned.
 * OnDisable destroys spawned effect objects and merges the run's stats.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

public abstract partial class LevelControlBase : MonoBehaviour
{

    protected virtual void OnGUI()
    {
        // While paused, while a load is running, or until DropInitialFrames frames have passed, no
        // HUD is drawn at all; the method returns early in every one of these cases.
        if (paused || loading != null || initialFrames < DropInitialFrames)
        {
            // The load bar appears only after the load has run for more than half a second; it is
            // centred and half the screen wide.
            if (loading != null && !loading.isDone && Time.time - loadingTimeStarted > 0.5f)
                GUI.HorizontalScrollbar(new Rect(Screen.width / 2f - Screen.width / 4f, Screen.height / 2f - 10, Screen.width / 2f, 20f), 0f, loading.progress, 0f, 1f);
            return;
        }

        if (GuiPoints)
        {
            // The step per second is at least 10, or half the remaining gap when that is larger,
            // so the counter eases toward the target. Example: shown 0, real 1000, step 500 per
            // second, so at a delta of 0.02 it moves 10 points. The result is kept at 0 or above.
            guiPoints = Mathf.Max(0f, Mathf.MoveTowards(guiPoints, stats.Points, Mathf.Max(10f, Mathf.Abs(stats.Points - guiPoints) / 2f) * LevelDeltaTime));
            GuiPoints.text = Mathf.RoundToInt(guiPoints).ToString(CultureInfo.InvariantCulture);
        }

        if (GuiEnergy)
        {
            // In percent mode guiEnergy holds a fraction of CharacterEnergyStart, and the
            // emergency threshold is divided by the same start value before the two are compared.
            if (CharacterEnergyDisplayPercental)
            {
                guiEnergy = Mathf.MoveTowards(guiEnergy, charEnergy / CharacterEnergyStart, Mathf.Max(0.1f, Mathf.Abs(charEnergy / CharacterEnergyStart - guiEnergy) / 2f) * LevelDeltaTime);
                if (guiEnergy > CharacterEnergyEmergency / CharacterEnergyStart)
                {
                    GuiEnergy.text = Mathf.RoundToInt(guiEnergy * 100f).ToString(CultureInfo.InvariantCulture) + "%";
                    GuiEnergy.material.color = Color.white;
                }
                else
                {
                    // Below the threshold the value gets one decimal and a red-yellow pulse, e.g.
                    // 0.0537 becomes round(53.7) / 10 = "5.4%".
                    GuiEnergy.text = ((Mathf.Round(guiEnergy * 1000f)) / 10f).ToString(CultureInfo.InvariantCulture) + "%";
                    GuiEnergy.material.color = Color.Lerp(Color.red, Color.yellow, Mathf.Abs(Mathf.Sin(LevelTime)));
                }
            }
            else
            {
                // In time mode guiEnergy is in seconds, with the same easing rule as the points
                // counter and a floor of 0.
                guiEnergy = Mathf.Max(0f, Mathf.MoveTowards(guiEnergy, charEnergy, Mathf.Max(10f, Mathf.Abs(charEnergy - guiEnergy) / 2f) * LevelDeltaTime));
                if (guiEnergy > 60f)
                {
                    // More than a minute is shown as minutes and whole seconds, e.g. 125 becomes
                    // "2m 5s".
                    GuiEnergy.text = Mathf.Floor(guiEnergy / 60f).ToString(CultureInfo.InvariantCulture) + "m " + Mathf.Floor(guiEnergy % 60f).ToString(CultureInfo.InvariantCulture) + "s";
                    GuiEnergy.material.color = Color.white;
                }
                else if (guiEnergy > CharacterEnergyEmergency)
                {
                    GuiEnergy.text = Mathf.RoundToInt(guiEnergy).ToString(CultureInfo.InvariantCulture) + "sec";
                    GuiEnergy.material.color = Color.yellow;
                }
                else
                {
                    GuiEnergy.text = ((Mathf.Round(guiEnergy * 10f)) / 10f).ToString(CultureInfo.InvariantCulture) + "s";
                    GuiEnergy.material.color = Color.Lerp(Color.red, Color.yellow, Mathf.Abs(Mathf.Sin(LevelTime)));
                }
            }
        }

        // i indexes the parallel lists guiEnergyChangesValue, guiEnergyChangesTime and
        // guiEnergyChangesPos, so it must advance for every label, including inactive ones, to
        // keep them aligned.
        int i = 0;
        foreach (GUIText guiEnergyChangesText in GuiEnergyChanges)
        {
            if (guiEnergyChangesText && guiEnergyChangesText.gameObject.active)
            {
                // valueAbs reaches 1 at a change of 20 or more, and that doubles the label's
                // lifetime. seq runs from 0 to PI over (1 + valueAbs) * PI / 4 seconds; a change
                // of 10 gives valueAbs 0.5 and about 1.18 seconds.
                float valueAbs = Mathf.Clamp01(Mathf.Abs(guiEnergyChangesValue[i]) / 20f);
                float seq = 4f * ((LevelTime - guiEnergyChangesTime[i]) / (1f + valueAbs));
                if (seq < Mathf.PI)
                {
                    Vector3 guiEnergyChangesScreenPos = Camera.camera.WorldToScreenPoint(guiEnergyChangesPos[i]);
                    Color currentColor = guiEnergyChangesText.material.color;
                    // Alpha stays at 1 until seq passes PIH and then falls along a fourth-power
                    // curve of (seq - PIH) / PIH.
                    currentColor.a = seq > PIH ? 1f - Mathf.Pow((seq - PIH) / PIH, 4f) : 1f;
                    guiEnergyChangesText.material.color = currentColor;
                    // The y offset is the screen point's distance from the top, negated. The label
                    // is shifted left and up by one font size and rises by up to 40 pixels, the
                    // rise speeding up as seq nears PI.
                    guiEnergyChangesText.pixelOffset = new Vector2(guiEnergyChangesScreenPos.x, -(Camera.camera.pixelHeight - guiEnergyChangesScreenPos.y)) + new Vector2(-guiEnergyChangesText.fontSize, guiEnergyChangesText.fontSize + Mathf.Pow(seq / Mathf.PI, 4f) * 40);
                }
                else
                    guiEnergyChangesText.gameObject.active = false;
            }
            i++;
        }


        if (CharacterEssentialsActivated)
        {
            if (CharacterEssentialsNumeric)
            {
                // Numeric essentials use a minimum easing step of 1 per second and compare the
                // shown value directly with CharacterEssentialsEmergency.
                guiEssentials = Mathf.Max(0f, Mathf.MoveTowards(guiEssentials, charEssentials, Mathf.Max(1f, Mathf.Abs(charEssentials - guiEssentials) / 2f) * LevelDeltaTime));
                GuiEssentials.text = Mathf.RoundToInt(guiEssentials).ToString(CultureInfo.InvariantCulture);
                GuiEssentials.material.color = guiEssentials > CharacterEssentialsEmergency ? Color.white : Color.Lerp(Color.red, Color.yellow, Mathf.Abs(Mathf.Sin(LevelTime)));
            }
            else
            {
                // Fractional essentials are clamped to 0..1 and compared with the emergency value
                // as a fraction, with no division by a start value as in the energy display.
                guiEssentials = Mathf.Clamp01(Mathf.MoveTowards(guiEssentials, charEssentials, Mathf.Max(0.1f, Mathf.Abs(charEssentials - guiEssentials) / 2f) * LevelDeltaTime));
                if (guiEssentials > CharacterEssentialsEmergency)
                {
                    GuiEssentials.text = Mathf.RoundToInt(guiEssentials * 100f).ToString(CultureInfo.InvariantCulture) + "%";
                    GuiEssentials.material.color = Color.white;
                }
                else
                {
                    GuiEssentials.text = ((Mathf.Round(guiEssentials * 1000f)) / 10f).ToString(CultureInfo.InvariantCulture) + "%";
                    GuiEssentials.material.color = Color.Lerp(Color.red, Color.yellow, Mathf.Abs(Mathf.Sin(LevelTime)));
                }
            }
        }

        if (GuiQuestTimeout)
        {
            if (QuestActive)
            {
                GuiQuestTimeout.text = Mathf.RoundToInt(QuestTimeout).ToString() + "s";
                GuiQuestTimeout.gameObject.active = true;
            }
            else
                GuiQuestTimeout.gameObject.active = false;
        }

        if (GuiQuestCombo)
        {
            if (QuestActive)
            {
                // Shows the reward for the next quest item: (QuestCombo + 1) times the factor,
                // rounded; combo 2 with a factor of 50 shows "+150".
                GuiQuestCombo.text = "+" + Mathf.RoundToInt((QuestCombo + 1) * CharacterPointFactorQuestItem);
                GuiQuestCombo.gameObject.active = true;
            }
            else
                GuiQuestCombo.gameObject.active = false;
        }

        if (guiTargetActive && HudTarget)
        {
            Vector3 targetScreenPos = Camera.camera.WorldToScreenPoint(guiTargetPos);
            // The target texture is scaled by uiDownScaleA and centred on the target's projected
            // screen point.
            GUI.DrawTexture(new Rect(targetScreenPos.x - HudTarget.width * uiDownScaleA / 2, targetScreenPos.y - HudTarget.height * uiDownScaleA / 2, HudTarget.width * uiDownScaleA, HudTarget.height * uiDownScaleA), HudTarget);
        }

        if (!charDead)
        {
            // GUI.Button returns true only on the frame it is clicked, so Pause is called once per
            // click; the button sits at the top centre and is shown only while pausable.
            if (HudPauseButton && pausable && GUI.Button(new Rect(Screen.width / 2 - HudPauseButton.width * uiDownScaleA / 2, 0, HudPauseButton.width * uiDownScaleA, HudPauseButton.height * uiDownScaleA), HudPauseButton, GUIStyle.none))
            {
                Pause();
            }
            // The combo texture replaces the normal kick texture while charCombo is not -1, but
            // only if a combo texture is assigned.
            Texture2D HudKickButtonToDraw = charCombo != -1 && HudKickComboButton ? HudKickComboButton : HudKickButton;
            if (HudKickButtonToDraw)
            {
                // The left copy is drawn with a negative width, which mirrors it horizontally; its
                // rect starts at 4 + width, so it still covers x from 4 to 4 + width. Without a
                // joystick both copies are drawn; with one, only the side opposite the stick is
                // drawn.
                if (!useJoystick || useRighthandControl)
                    GUI.DrawTexture(new Rect(4 + HudKickButtonToDraw.width * uiDownScaleA, Screen.height - HudKickButtonToDraw.height * uiDownScaleA - 4, -HudKickButtonToDraw.width * uiDownScaleA, HudKickButtonToDraw.height * uiDownScaleA), HudKickButtonToDraw);
                if (!useJoystick || !useRighthandControl)
                    GUI.DrawTexture(new Rect(Screen.width - HudKickButtonToDraw.width * uiDownScaleA - 4, Screen.height - HudKickButtonToDraw.height * uiDownScaleA - 4, HudKickButtonToDraw.width * uiDownScaleA, HudKickButtonToDraw.height * uiDownScaleA), HudKickButtonToDraw);
            }
            if (useJoystick && HudJoystickBase && HudJoyStick)
            {
                GUI.DrawTexture(steeringArea, HudJoystickBase);
                // charSteer is scaled by CharacterDecalSize and clamped to length 1.5, then
                // multiplied by half the steering area. Example: x = 1 in a 200-pixel area moves
                // the stick 100 pixels right. z is subtracted from y because GUI y grows downward.
                Vector3 tmpPos = Vector3.ClampMagnitude(charSteer * CharacterDecalSize, 1.5f);
                Rect steeringStickAreaOffset = steeringStickArea;

                steeringStickAreaOffset.x += (int)(tmpPos.x * (steeringArea.width / 2f));
                steeringStickAreaOffset.y -= (int)(tmpPos.z * (steeringArea.height / 2f));
                GUI.DrawTexture(steeringStickAreaOffset, HudJoyStick);
            }
        }
        if (HudWarnEffect)
        {
            bool isWounded = CharacterWounded;
            bool isWarned = CharacterWarn;
            if (isWarned || isWounded)
            {
                // GUI.color is saved and restored so the tint does not carry over to later GUI
                // draws.
                Color guiColorBeforeEffect = GUI.color;
                // A wound gives a fully opaque overlay, while a warning alone pulses between 0 and
                // 0.5 alpha at twice the level time.
                float pulse = isWounded ? 1f : Mathf.Abs(Mathf.Sin(LevelTime * 2.0f)) * 0.5f;
                Color gColor = HudWarnEffectColor;
                gColor.a = pulse;
                GUI.color = gColor;
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), HudWarnEffect, ScaleMode.StretchToFill, true);
                GUI.color = guiColorBeforeEffect;
            }
        }

    }

    protected virtual void OnDisable()
    {
        // The Unity null check skips blocks that were already destroyed before calling Destroy.
        foreach (Transform iceBlock in iceBlocks.Values)
        {
            if (iceBlock)
                Destroy(iceBlock.gameObject);
        }

        iceBlocks.Clear();
        freezeTimes.Clear();

        foreach (Transform f in fires.Values)
        {
            if (f)
                Destroy(f.gameObject);
        }
        fires.Clear();
        burnTimes.Clear();

        // Only the bullet GameObjects are destroyed here; the target transforms in each pair are
        // left alone.
        if (bullets != null && bullets.Count > 0)
        {
            foreach (KeyValuePair<GameObject, Transform> b in bullets)
            {
                Destroy(b.Key);
            }
            bullets.Clear();
        }

        // This check depends on enum order: DieReason values from GameOver_PlatformOverturned
        // upward count as a game over. The last argument is false only for a lost mission.
        if (!charDead || lastDieReason < DieReason.GameOver_PlatformOverturned) // a game over has merged the run already
            player.Merge(stats, true, lastDieReason != LevelControlBase.DieReason.GameOver_MissionLost);

        // Both the engine time scale and the level's base scale go back to normal speed, and
        // int.MaxValue removes any shader LOD cap.
        Time.timeScale = timeBaseScale = 1f;
        Shader.globalMaximumLOD = int.MaxValue;
    }

    /// <summary>
    /// The mass-center offset is divided by the surface radius and clamped to ±1, then scaled to
    /// the maximum tilt, which is larger once the platform is overturned. Example: an x offset of
    /// half the radius with a 10-degree maximum gives 5 degrees about the back axis.
    /// </summary>
    protected virtual void UpdatePlatformTilt()
    {
        float maxTilt = platformOverturned ? PlatformOverturnedTiltDeg : PlatformMaxTiltDeg;
        float offsetRotAxisX = Mathf.Clamp(platformMassCenterOffset.x / PlatformSurfaceRadius, -1f, 1f) * maxTilt;
        float offsetRotAxisZ = Mathf.Clamp(platformMassCenterOffset.z / PlatformSurfaceRadius, -1f, 1f) * maxTilt;
        Quaternion offsetRot = Quaternion.AngleAxis(offsetRotAxisX, Vector3.back) * Quaternion.AngleAxis(offsetRotAxisZ, Vector3.right);
        // Each call moves 1 - PlatformInertia of the way, so an inertia of 0.9 closes 10% of the
        // gap per call, independent of frame time.
        Platform.rotation = Quaternion.Lerp(Platform.rotation, offsetRot, 1f - PlatformInertia);
        // platformCurrentTilt stores the same two angles, with the z angle in x and the negated x
        // angle in z; UpdateCamera uses its magnitude to raise the camera.
        platformCurrentTilt = Vector3.Lerp(platformCurrentTilt, new Vector3(offsetRotAxisZ, 0, -offsetRotAxisX), 1f - PlatformInertia);
        // The offset starts again from zero each call and has to be added to anew; once overturned
        // it keeps building up instead.
        if (!platformOverturned)
            platformMassCenterOffset = Vector3.zero;
    }

    protected virtual void UpdateCamera()
    {
        // For half a second after a hurt or a hit, if enabled, the camera moves to at least 3
        // extra height and at most -2 extra distance. It then looks at the character, or at the
        // platform when dead, clamped to a quarter radius from the world origin.
        if ((CameraActionZoomHurt && LevelTime - charLastHurt < 0.5f) || (CameraActionZoomHitting && LevelTime - charLastAction < 0.5f))
        {
            cameraExtraHeight = Mathf.MoveTowards(cameraExtraHeight, Mathf.Min(3f, CameraExtraHeight), 4f * LevelDeltaTime);
            cameraExtraDistance = Mathf.MoveTowards(cameraExtraDistance, Mathf.Min(-2f, CameraExtraDistance), 2f * LevelDeltaTime);
            cameraLookAt = Vector3.MoveTowards(cameraLookAt, Vector3.ClampMagnitude((charDead ? Platform.position : Character.position), PlatformSurfaceRadius * 0.25f) + CameraLookAtOffset, 3f * LevelDeltaTime);
        }
        else
        {
            cameraExtraHeight = Mathf.MoveTowards(cameraExtraHeight, CameraExtraHeight, CameraMoveSpeed * LevelDeltaTime);
            cameraExtraDistance = Mathf.MoveTowards(cameraExtraDistance, CameraExtraDistance, CameraMoveSpeed * LevelDeltaTime);
            cameraLookAt = Vector3.MoveTowards(cameraLookAt, Platform.position + CameraLookAtOffset, CameraMoveSpeed * LevelDeltaTime);
        }

        // The floor of 0.005 keeps the idle orbit and the clamped turn moving a little even when
        // LevelDeltaTime is zero or tiny.
        float timeStepped = Mathf.Max(LevelDeltaTime, 0.005f);
        // An idle camera ignores the character and slowly orbits at CameraIdleRotationInDegPerSec.
        bool idleCamera = paused || charDead || platformOverturned || charSecured;

        Vector3 platformToCenterOffset = Platform.position;
        Vector3 charToCenterOffsetVector = idleCamera ? Vector3.zero : (Character.position - platformToCenterOffset);
        bool charFarFromCenter = charToCenterOffsetVector.magnitude / PlatformSurfaceRadius > CameraMinCharacterCenterDistanceFactor;
        Vector3 cameraOffsetVector = Camera.position - platformToCenterOffset;

        // The current yaw is read back each frame from where the camera sits relative to the
        // platform, turning the atan2 angle from x toward z into a rotation about the up axis.
        float cameraCurrentDirectionDeg = (PIH - Mathf.Atan2(cameraOffsetVector.z, cameraOffsetVector.x)) * Mathf.Rad2Deg;
        float cameraNewDirectionDeg = (CameraRotationOffsetRad + PIH - Mathf.Atan2(charToCenterOffsetVector.z, charToCenterOffsetVector.x)) * Mathf.Rad2Deg;
        float cameraNewDirectionDist = Mathf.Abs(Mathf.DeltaAngle(cameraCurrentDirectionDeg, cameraNewDirectionDeg));

        Quaternion cameraCurrentDirectionRot = Quaternion.AngleAxis(cameraCurrentDirectionDeg, Vector3.up);
        // The camera turns toward the character's heading only when the character is far enough
        // from the centre and the angle gap is above the threshold, e.g. 35 degrees against a
        // 20-degree threshold; otherwise it keeps its yaw.
        Quaternion cameraNewDirectionRot = idleCamera ? Quaternion.AngleAxis(cameraCurrentDirectionDeg + CameraIdleRotationInDegPerSec * timeStepped, Vector3.up) : (charFarFromCenter && cameraNewDirectionDist > CameraAdjustmentTresholdDeg) ? Quaternion.AngleAxis(cameraNewDirectionDeg, Vector3.up) : cameraCurrentDirectionRot;
        // RotateTowards caps the turn at CameraMaxAdjustmentStepDegPerSec times the step, so a 45
        // degrees-per-second limit at 0.02 seconds turns at most 0.9 degrees.
        Quaternion rotationClampedDelta = Quaternion.RotateTowards(cameraCurrentDirectionRot, cameraNewDirectionRot, CameraMaxAdjustmentStepDegPerSec * timeStepped);
        cameraCurrentRotation = rotationClampedDelta;
        // Height rises with the platform tilt, two radii per 90 degrees, plus the extra height;
        // the offset sits one radius plus the extra distance along z. The whole vector, including
        // the platform position, is rotated about the world origin.
        Vector3 oldSteps = platformToCenterOffset + new Vector3(0f, (platformCurrentTilt.magnitude / 90f * 2f) * PlatformSurfaceRadius + cameraExtraHeight, PlatformSurfaceRadius + cameraExtraDistance);
        Camera.position = rotationClampedDelta * (oldSteps);

        // Shake fades toward CameraSteadyShake. The bob is vertical, with a frequency of 1 +
        // shake² and an amplitude of shake / 4, so a shake of 2 gives five times the base
        // frequency and 0.5 units.
        cameraShake = Mathf.MoveTowards(cameraShake, CameraSteadyShake, CameraStabilizePerSec * timeStepped);
        Vector3 shakeOffset = Vector3.down * Mathf.Sin(LevelTime * (1f + cameraShake * cameraShake)) * (cameraShake / 4f);

        Camera.LookAt(cameraLookAt + shakeOffset, Vector3.up);

        // Every CameraFacing transform copies the camera's final rotation.
        rotationClampedDelta = Camera.localRotation;
        for (int i = 0; i < CameraFacing.Length; i++)
            CameraFacing[i].rotation = rotationClampedDelta;
    }


    protected virtual void UpdateForces()
    {
        bool gonnaRemove = false;
        foreach (EntityForce ef in forces.Values)
        {
            // Apply returns true when the force has timed out; a force flagged KillAfterwards that
            // ends on the character kills it, optionally only if it is then off the platform.
            bool timeOut = ef.Apply();
            if (timeOut)
            {
                gonnaRemove = true;
                if (ef.KillAfterwards && ef.Entity == Character && (!ef.KillAfterwardsOnlyIfOverPlatform || IsFallingFromPlatform(Character.localPosition)))
                    KillCharacter(charLastHurtBy, DieReason.GameOver_KilledByEnemy);
            }
        }
        if (gonnaRemove)
        {
            // A Dictionary cannot be changed while it is enumerated, so removal happens after the
            // pass. The scan restarts after each removal and removes every force whose IsOver is
            // set, keyed by the entity's instance id.
            bool removed = true;
            while (removed)
            {
                removed = false;
                foreach (EntityForce f in forces.Values)
                {
                    if (f.IsOver)
                    {
                        forces.Remove(f.Entity.GetInstanceID());
                        removed = true;
                        break;
                    }
                }
            }
        }
    }
    private void UpdateBullets()
    {
        for (int i = 0; i < bullets.Count; i++)
        {
            Transform bullet = bullets[i].Key.transform;
            Transform arrow = bullets[i].Value;
            Transform hit = null;
            // A bullet with a live target homes in on a point 0.75 above the target's position.
            if (arrow && IsEntityEnabled(arrow) && !IsEntityDisposing(arrow))
            {
                Vector3 bPos = bullet.position;
                Vector3 aPos = arrow.position + new Vector3(0, 0.75f, 0);
                float bulletSpeed = BulletMaxSpeedPerSec;
                Vector3 heroToBullet = (Character.position - bullet.position);
                // Speed scales with the character's distance from the bullet over the radius,
                // clamped to 0.01..1. At a quarter radius away a bullet moves at a quarter of
                // BulletMaxSpeedPerSec.
                Vector3 towards = Vector3.MoveTowards(bPos, aPos, bulletSpeed * Mathf.Clamp(heroToBullet.magnitude / (PlatformSurfaceRadius), 0.01f, 1f) * LevelDeltaTime);
                bullet.position = towards;
                towards -= arrow.position;
                // The distance is measured to the target's base position, not the raised aim
                // point, and a hit counts within 1.125 units, which is 1.25 / 2 + 1 / 2.
                if (towards.magnitude < 1.25f / 2f + 1f / 2f)
                {
                    hit = arrow;
                }
            }
            else
            {
                // Without a usable target the bullet flies straight ahead and hits any active
                // enemy within 1.5 units.
                bullet.position += bullet.forward * (BulletMaxSpeedPerSec * Mathf.Clamp((Character.position - bullet.position).magnitude / (PlatformSurfaceRadius), 0.01f, 1f) * LevelDeltaTime);
                hit = GetWorldObjectAt(bullet.position, 1.5f, true, ActiveEnemyEntities);
            }

            // This uses Unity's implicit bool conversion, which is false for a null or destroyed
            // hit.
            bool tryReach = hit;
            if (tryReach)
            {
                UpdateCharacter_HandleKickHit(hit, bullet.forward, BulletHitForce, 0);
            }

            if (tryReach || (bullet.position - Character.position).magnitude > BulletMaxReach)
            {
                Destroy(bullets[i].Key);
                // i is decremented after RemoveAt so the entry that shifts into this slot is not
                // skipped.
                bullets.RemoveAt(i--);
            }
        }
    }

    protected void UpdateEffects()
    {
        // Each loop stops after one expiry, so each call handles at most one frozen and one
        // burning entity; others wait for later calls. The ice block and fire objects are children
        // of the affected entity.
        foreach (int f in iceBlocks.Keys)
        {
            if (freezeTimes[f] < LevelTime)
            {
                Transform frozen = iceBlocks[f].parent;
                Unfreeze(frozen);
                break;
            }
        }

        foreach (int f in fires.Keys)
        {
            if (burnTimes[f] < LevelTime)
            {
                Transform burning = fires[f].parent;
                Extinguish(burning);
                // A burning entity that is also frozen is thawed instead of disabled. The
                // character is never disabled here.
                if (IsFrozen(burning))
                {
                    Unfreeze(burning);
                }
                else if (burning != Character)
                {
                    DisableEntity(burning);
                }
                break;
            }
        }
    }

    protected void UpdateAnimations()
    {
        // animationsChanged is a dirty flag; this method sets it again whenever some entity still
        // needs work on a later frame.
        if (!animationsChanged)
            return;

        animationsChanged = false;

        List<int> doneAnimationFor = new List<int>(4);
        foreach (int entityId in newAnimations.Keys)
        {
            if (newAnimations[entityId] == null)
            {
                continue;
            }

            AnimationDefinition newAnimation = newAnimations[entityId];

            Animation animComp = animations.ContainsKey(entityId) ? animations[entityId] : null;

            if (!animComp)
                continue;

            // While a clip plays, a matching request only refreshes speed and any looping sound. A
            // different request either ends the current clip early or waits for it to finish.
            if (animComp.isPlaying)
            {
                AnimationDefinition currentAnimation = activeAnimations[entityId];
                if (currentAnimation != null && currentAnimation.Equals(newAnimation))
                {
                    float strength = animationSpeeds[entityId][newAnimation];
                    AnimationState currAnim = animComp[currentAnimation.ClipName];
                    // Speed is BaseSpeed times strength, clamped to 0.01..3; a base of 1.5 and a
                    // strength of 3 gives 3.
                    currAnim.speed = Mathf.Max(0.01f, Mathf.Min(3f, currentAnimation.BaseSpeed * strength));

                    if (newAnimation.HasSound && (newAnimation.SfxOptions & SfxFlags.Loop) == SfxFlags.Loop)
                    {
                        // Volume is the base volume, scaled by strength unless
                        // NoStrengthAmplification is set. Pitch is 1 with NoSpeedPitch; at
                        // strength 1 it is -1 with RandomPitch, otherwise 1; any other strength
                        // gives strength clamped to 0.5..2.
                        PlaySound(entities[entityId], newAnimation.Sfx, true, (newAnimation.SfxOptions & SfxFlags.NoStrengthAmplification) == SfxFlags.NoStrengthAmplification ? newAnimation.SfxBaseVolume : animationStrengths[entityId][newAnimation] * newAnimation.SfxBaseVolume, (newAnimation.SfxOptions & SfxFlags.NoSpeedPitch) == SfxFlags.NoSpeedPitch ? 1f
    : (strength == 1f ? ((newAnimation.SfxOptions & SfxFlags.RandomPitch) == SfxFlags.RandomPitch ? -1f : 1f)
    : Mathf.Clamp(strength, 0.5f, 2f)));
                    }

                    // A clip already set to Once is not marked done, so the next queued request is
                    // not pulled in until it stops and is replayed as new.
                    if (currAnim.wrapMode != WrapMode.Once)
                    {
                        doneAnimationFor.Add(entityId);
                    }
                }
                else if (currentAnimation != null)
                {
                    AnimationState currAnim = animComp[currentAnimation.ClipName];
                    // A higher priority, or an equal priority from another group, makes the
                    // current clip finish at once: Once at speed 100.
                    if (newAnimation.Priority > currentAnimation.Priority || (newAnimation.Priority == currentAnimation.Priority && newAnimation.Group != currentAnimation.Group))
                    {
                        currAnim.wrapMode = WrapMode.Once;
                        currAnim.speed = 100f;
                        animationsChanged = true;
                    }
                    else if (currentAnimation.Clamp)
                    {
                        currAnim.wrapMode = WrapMode.Once;
                        animationsChanged = true;
                    }
                }
                else
                {
                    animComp.Stop();
                    animationsChanged = true;
                }
            }
            else
            {
                // A missing clip is logged once, and a frozen entity gets no new clip. Both still
                // count as applied below, so the request is not retried.
                if (!animComp.GetClip(newAnimation.ClipName))
                {
                    LogDebugOnce("Missing animation clip " + newAnimation.ClipName + " on " + animComp.name);
                }
                else if (!IsFrozen(animComp.transform))
                {
                    float strength = animationSpeeds[entityId][newAnimation];
                    animComp.Play(newAnimation.ClipName);
                    AnimationState anim = animComp[newAnimation.ClipName];
                    anim.wrapMode = newAnimation.Clamp ? WrapMode.ClampForever : WrapMode.Once;
                    anim.speed = Mathf.Max(0.01f, Mathf.Min(3f, newAnimation.BaseSpeed * strength));
                    if (newAnimation.HasSound)
                    {
                        PlaySound(entities[entityId], newAnimation.Sfx, true, (newAnimation.SfxOptions & SfxFlags.NoStrengthAmplification) == SfxFlags.NoStrengthAmplification ? newAnimation.SfxBaseVolume : animationStrengths[entityId][newAnimation] * newAnimation.SfxBaseVolume, (newAnimation.SfxOptions & SfxFlags.NoSpeedPitch) == SfxFlags.NoSpeedPitch ? 1f
                            : (strength == 1f ? ((newAnimation.SfxOptions & SfxFlags.RandomPitch) == SfxFlags.RandomPitch ? -1f : 1f)
                            : Mathf.Clamp(strength, 0.5f, 2f)));
                    }
                    else if (activeAnimations.ContainsKey(entityId) && activeAnimations[entityId] != null && (activeAnimations[entityId].SfxOptions & SfxFlags.StopWithAnimation) == SfxFlags.StopWithAnimation && activeAnimations[entityId].Sfx != newAnimation.Sfx)
                    {
                        StopSound(entities[entityId], activeAnimations[entityId].Sfx);
                    }
                }
                activeAnimations[entityId] = newAnimation;
                doneAnimationFor.Add(entityId);
            }
        }

        if (doneAnimationFor.Count > 0)
        {
            // newAnimations cannot be assigned while its keys are enumerated, so finished entities
            // are advanced here. Each one moves its queued request up and clears the queue slot.
            foreach (int i in doneAnimationFor)
            {
                newAnimations[i] = queuedAnimations[i];
                queuedAnimations[i] = null;
            }
            animationsChanged = true;
        }
    }

    protected void UpdateDecals()
    {
        int i = 0;
        int j;
        int count;
        Decal d;
        // Marker layers 0..3 each hold up to 16 objects; markersRegistered gives how many were
        // registered for this frame.
        for (; i <= 3; i++)
        {
            count = markersRegistered[i];

            GameObject markerObject;
            for (j = 0; j < count; j++)
            {
                markerObject = markerObjects[i, j];
                d = markers[i, j];
                Transform transf = markerObject.transform;
                Vector3 localPos = d.LocalPosition;
                transf.localPosition = localPos;
                if (d.Critical != 0f)
                {
                    Animation markerAnim = markerObject.animation;
                    if (markerAnim)
                    {
                        foreach (AnimationState markerAnimState in markerAnim)
                        {
                            // A critical marker's animations play faster: a Critical of 0.4 gives
                            // speed 3.
                            markerAnimState.speed = 1f + d.Critical * 5f;
                        }
                    }
                }
                // Scale is at least 1, growing with size / 1.5, plus Critical; size 3 with
                // Critical 0.5 gives 2.5.
                float scale = Mathf.Max(1, d.Size / 1.5f) + d.Critical * 1f;
                transf.localScale = new Vector3(scale, scale, scale);

                if (!markerObject.active)
                    markerObject.SetActiveRecursively(true);
            }

            // Unused slots are deactivated up to the first empty slot in the array.
            for (; j < 16; j++)
            {
                markerObject = markerObjects[i, j];
                if (!markerObject)
                    break;
                if (markerObject.active)
                    markerObject.SetActiveRecursively(false);
            }
        }

        float decalsPulse = Mathf.Abs(Mathf.Sin(LevelTime * 5f));
        // The pulse runs from 0 to 0.75 and is shared through EntityDecalAnimationSizeFactor.
        EntityDecalAnimationSizeFactor = decalsPulse * 0.75f;
        foreach (PlatformMaterialSetting pms in PlatformDecals)
        {
            Material currentMaterial = pms.currentMaterialInstance;
            int currentShadowBlobs = pms.currentShadowBlobs;
            int currentRings = pms.currentRings;
            int rendererShadow = 0;
            int rendererRing = 0;
            i = 0;
            count = ringDecalsRegistered_QuestItems;
            // Ring slots fill in order: quest items, then dangers, then spots, until the
            // material's ring count is used. Colours blend toward the hurry or critical colour by
            // Critical.
            for (; i < count && rendererRing < currentRings; i++)
            {
                d = ringDecals_QuestItems[i];
                d.ApplyRing(currentMaterial, rendererRing++, Color.Lerp(DecalQuestTarget, DecalQuestTargetHurry, d.Critical));
            }

            i = 0;
            count = ringDecalsRegistered_Dangers;
            for (; i < count && rendererRing < currentRings; i++)
            {
                d = ringDecals_Dangers[i];
                d.ApplyRing(currentMaterial, rendererRing++, Color.Lerp(DecalWarn, DecalWarnCritical, d.Critical));
            }

            i = 0;
            count = ringDecalsRegistered_Spots;
            for (; i < count && rendererRing < currentRings; i++)
            {
                d = ringDecals_Spots[i];
                d.ApplyRing(currentMaterial, rendererRing++, Color.Lerp(DecalSpot, DecalSpotHurry, d.Critical));
            }

            // Leftover ring slots are reset until ResetRing returns false.
            while (rendererRing < currentRings)
            {
                if (!Decal.ResetRing(currentMaterial, rendererRing++))
                    break;
            }

            // Shadow buckets 1..5 fill the shadow slots in order; bucket 0 is never drawn but is
            // still reset below.
            i = 1;
            for (; i <= 5 && rendererShadow < currentShadowBlobs; i++)
            {
                j = 0;
                count = shadowDecalsRegistered[i];
                for (; j < count && rendererShadow < currentShadowBlobs; j++)
                {
                    d = shadowDecals[i, j];
                    d.ApplyShadow(currentMaterial, rendererShadow++);
                }
            }
            while (rendererShadow < currentShadowBlobs)
            {
                if (!Decal.ResetShadow(currentMaterial, rendererShadow++))
                    break;
            }
        }

        // All registration counts return to zero, so decals must be registered again every frame
        // before this method runs.
        i = 0;
        count = shadowDecalsRegistered.Length;
        for (; i < count; i++)
        {
            shadowDecalsRegistered[i] = 0;
        }

        ringDecalsRegistered_QuestItems = ringDecalsRegistered_Dangers = ringDecalsRegistered_Spots = 0;

        i = 0;
        count = markersRegistered.Length;
        for (; i < count; i++)
        {
            markersRegistered[i] = 0;
        }
    }

}
