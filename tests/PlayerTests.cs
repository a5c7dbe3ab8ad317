/*
 * These tests drive a PlayerScene fixture with simulated input actions, keys, mouse position and
 * stepped frames. After each step they assert controller states, animator parameters, physics
 * velocities, inventory contents and health. SetUp builds a fresh scene before every test. Timing
 * expectations are counted in frames advanced by Engine.RunFrames, so clip lengths and wait times
 * appear as frame counts.
 */
using System;
using System.IO;
using System.Linq;
using NUnit.Framework;
using UnityEngine;
using static PlayerController;

// Each test loads the scene through the start's own code, then plays it as a player would: input actions, keys, mouse, frames.
public class PlayerTests
{
    /// <summary>
    /// SetUp replaces this scene before every test, so state from one test does not carry into the
    /// next.
    /// </summary>
    private PlayerScene _scene;
    /// <summary>
    /// These properties read through _scene on each access, so they always refer to the current
    /// test's scene.
    /// </summary>
    private PlayerController Controller => _scene.Controller;
    private Animator Anim => _scene.Animator;

    [SetUp]
    public void LoadScene() => _scene = new PlayerScene();

    private static void Frames(int count) => Engine.RunFrames(count);
    /// <summary>
    /// Sets the mouse point, presses aim and waits 15 frames so the model can turn; AimAt(-3, 0) is
    /// expected to leave Model.forward.x at -1.
    /// </summary>
    private void AimAt(float x, float y)
    {
        Input.mousePosition = new Vector3(x, y, 0);
        _scene.Aim.Press();
        Frames(15);
    }
    private void WaitForTargetAndPress(KeyCode key)
    {
        // The 15-frame wait gives the interaction code time to choose a closest target, the same
        // wait the targeting test uses before it asserts.
        Frames(15);
        Input.PressKey(key);
        // One more frame lets the controller handle the key press before the test asserts.
        Frames(1);
    }

    [Test]
    public void MovePushesTheBodyCappedAtWalkSpeedAndTurnsTheModel()
    {
        _scene.Move.SetValue(new Vector2(1, 0));
        Frames(30);
        // Thirty frames of full input must reach WalkSpeed within 0.5 and go no faster.
        Assert.That(_scene.Body.linearVelocity.x, Is.EqualTo(PlayerScene.WalkSpeed).Within(0.5f));
        Assert.That(_scene.Model.forward.x, Is.GreaterThan(0.99f));
    }

    [Test]
    public void CrouchShortensTheColliderDropsTheHeadAndSlowsDown()
    {
        // The collider is fetched once so both later reads see its live height: 0.3 while crouched
        // and 2.7 after standing.
        var capsule = _scene.Player.GetComponent<CapsuleCollider>();
        _scene.Crouch.Press();
        _scene.Move.SetValue(new Vector2(1, 0));
        Frames(30);
        Assert.That((Controller.CurrentPostureState, capsule.height, _scene.Head.enabled, Anim.GetBool("isCrouching")),
            Is.EqualTo((PostureState.Crouching, 0.3f, false, true)));
        Assert.That(_scene.Body.linearVelocity.x, Is.EqualTo(PlayerScene.CrouchSpeed).Within(0.3f));

        _scene.Crouch.Release();
        // The posture is only expected back at Standing after two frames, not at once on release.
        Frames(2);
        Assert.That((Controller.CurrentPostureState, capsule.height, _scene.Head.enabled), Is.EqualTo((PostureState.Standing, 2.7f, true)));
    }

    [Test]
    public void AimFacesTheMousePointAndStrafes()
    {
        AimAt(-3, 0);
        Assert.That((Controller.CurrentMoveState, Anim.GetBool("isAiming")), Is.EqualTo((MoveState.Aiming, true)));
        Assert.That(_scene.Model.forward.x, Is.EqualTo(-1).Within(0.01f));

        _scene.Move.SetValue(new Vector2(0, 1));
        Frames(10);
        // With the model facing -x, a (0, 1) move input is expected to give StrafeX above 0.5.
        Assert.That(Anim.GetFloat("StrafeX"), Is.GreaterThan(0.5f));
    }

    [Test]
    public void ThrowPlaysTheThrowLayerThenIdlesAfterItsClip()
    {
        AimAt(0, 3);
        _scene.Throw.Press();
        // Checked with no frame advanced, so the throw must take effect inside Press.
        Assert.That((Controller.CurrentActionState, Anim.GetLayerWeight(1), Anim.GetBool("isThrowing")), Is.EqualTo((ActionState.Throw, 1f, true)));
        Frames(45);
        Assert.That(Controller.CurrentActionState, Is.EqualTo(ActionState.Throw));
        // Still throwing after 45 frames and idle after 55, so the throw clip must end between
        // those two checks.
        Frames(10);
        Assert.That((Controller.CurrentActionState, Anim.GetLayerWeight(1), Anim.GetBool("isThrowing")), Is.EqualTo((ActionState.Idle, 0f, false)));
    }

    [Test]
    public void KickStopsThePlayerThenIdlesAfterItsClip()
    {
        _scene.Move.SetValue(new Vector2(1, 0));
        AimAt(3, 0);
        _scene.Kick.Press();
        // The kick state, unlike the throw, is only asserted after one frame.
        Frames(1);
        Assert.That((Controller.CurrentActionState, Anim.GetLayerWeight(2), Anim.GetBool("isKicking")), Is.EqualTo((ActionState.Kick, 1f, true)));
        Assert.That(_scene.Body.linearVelocity.magnitude, Is.EqualTo(0).Within(0.01f));
        Frames(40);
        Assert.That(Controller.CurrentActionState, Is.EqualTo(ActionState.Idle));
        Frames(10);
        // Move input stays held for the whole test, so once the kick has ended the body picks up
        // speed again.
        Assert.That(_scene.Body.linearVelocity.magnitude, Is.GreaterThan(3));
    }

    [Test]
    public void PickUpPutsTheSmallItemInTheInventoryAndPlaysItsSound()
    {
        var previous = Console.Out;
        var sound = new StringWriter();
        // Sound output is read from Console, so Console is redirected here and restored in finally
        // even if the press throws.
        Console.SetOut(sound);
        try { WaitForTargetAndPress(KeyCode.Space); }
        finally { Console.SetOut(previous); }
        Assert.That(_scene.Inventory.items, Is.EqualTo(new[] { _scene.Coin }));
        Assert.That(_scene.Coin.activeSelf, Is.False);
        // The expected text is the event path followed by a position printed to two decimals.
        Assert.That(sound.ToString(), Does.Contain("event:/SFX/ItemPickUp at (0.00, 0.00, 1.50)"));
    }

    [Test]
    public void DragTethersTheCratePullsItBackBeyondEightyPercentAndReleases()
    {
        var crate = _scene.Crate.GetComponent<Rigidbody>();
        // Giving the key DraggableItem provides a second draggable object, so two tethers can be
        // formed.
        _scene.Key.AddComponent<DraggableItem>();
        AimAt(-2, 0);
        Input.PressKey(KeyCode.F);
        AimAt(2, 0);
        Input.PressKey(KeyCode.F);
        Frames(1);
        // The third F press is made while still aimed at the crate; the assert below requires 5
        // line points with the crate at index 3, showing no second tether to the crate.
        Input.PressKey(KeyCode.F);
        Frames(20);
        Assert.That(_scene.Line.enabled && _scene.Line.positionCount == 5 && _scene.Line.GetPosition(3) == crate.transform.position, "each tethered once");
        Assert.That(crate.linearVelocity, Is.EqualTo(Vector3.zero), "no pull within 80% of the max distance");

        UnityEngine.Object.Destroy(_scene.Key);
        _scene.Aim.Release();
        _scene.Move.SetValue(new Vector2(-1, 0));
        // With the key destroyed and aim released, walking -x for 60 frames takes the player past
        // 80% of the max distance, so the crate must move at x below -1.
        Frames(60);
        Assert.That(crate.linearVelocity.x, Is.LessThan(-1));

        Input.PressKey(KeyCode.G);
        Frames(1);
        Assert.That(_scene.Line.enabled, Is.False);
    }

    [Test]
    public void RagdollStopsThePlayerDropsHeldItemsAndTurnsTheAnimatorOff()
    {
        // The coin is picked up first so there is a held item for the ragdoll to drop.
        WaitForTargetAndPress(KeyCode.Space);
        _scene.Move.SetValue(new Vector2(1, 0));
        Frames(10);
        Controller.TriggerRagdoll();
        Frames(10);
        Assert.That((Controller.CurrentActionState, Controller.canMove, Anim.enabled), Is.EqualTo((ActionState.Ragdoll, false, false)));
        Assert.That(_scene.Body.linearVelocity.magnitude, Is.EqualTo(0).Within(0.01f));
        Assert.That(_scene.Inventory.items, Is.Empty);
        // The player walked +x for 10 frames, so a dropped coin is expected at x above 0.5.
        Assert.That(_scene.Coin.activeSelf && _scene.Coin.transform.position.x > 0.5f, "dropped where the player fell");
    }

    [Test]
    public void StandUpTurnsTheRagdollOffPlaysTheClipThenIdles()
    {
        // The bones are collected before the ragdoll so their isKinematic flags can be compared
        // before and after stand-up.
        var bones = _scene.Model.GetComponentsInChildren<Rigidbody>();
        Frames(1);
        Controller.TriggerRagdoll();
        Assert.That(bones.All(b => !b.isKinematic));

        Controller.TriggerStandUp();
        // Asserted with no frame in between, so stand-up must switch the bones and animator inside
        // TriggerStandUp.
        Assert.That(bones.All(b => b.isKinematic) && Anim.enabled && Anim.GetBool("isStandingUp") && Anim.GetLayerWeight(2) == 1);
        Assert.That(Controller.CurrentActionState, Is.EqualTo(ActionState.StandUp));
        Frames(80);
        Assert.That((Controller.CurrentActionState, Controller.CurrentPostureState, Controller.CurrentMoveState, Controller.canMove),
            Is.EqualTo((ActionState.Idle, PostureState.Standing, MoveState.Free, true)));
    }

    [Test]
    public void DamageLowersHealthAndAtZeroThePlayerDiesAndGoesLimp()
    {
        var health = _scene.Health;
        Frames(1);
        health.TakeDamage(10);
        Frames(1);
        // Ten damage leaving 90 implies a starting health of 100.
        Assert.That((health.Health, health.isDead, Controller.CurrentActionState), Is.EqualTo((90, false, ActionState.Idle)));

        health.TakeDamage(90);
        Frames(1);
        Assert.That((health.Health, health.isDead, Controller.CurrentActionState, Anim.enabled), Is.EqualTo((0, true, ActionState.Ragdoll, false)));
    }

    [Test]
    public void HealRaisesHealthUpToTheMaximum()
    {
        var health = _scene.Health;
        Frames(1);
        health.TakeDamage(50);
        health.GiveHealth(20);
        // 100 - 50 + 20 = 70.
        Assert.That(health.Health, Is.EqualTo(70));
        health.GiveHealth(100);
        // 70 + 100 is clamped to 100.
        Assert.That(health.Health, Is.EqualTo(100));
    }

    [Test]
    public void ThrowAndKickAreRefusedUnlessAimingAndIdle()
    {
        Frames(1);
        _scene.Throw.Press();
        _scene.Kick.Press();
        // With no aim held, both presses must leave the action at Idle.
        Assert.That(Controller.CurrentActionState, Is.EqualTo(ActionState.Idle), "not aiming");

        AimAt(0, 3);
        _scene.Throw.Press();
        _scene.Kick.Press();
        // The throw is taken first, so the kick that follows it is refused because the action is
        // no longer Idle.
        Assert.That(Controller.CurrentActionState, Is.EqualTo(ActionState.Throw), "not idle");
    }

    [Test]
    public void PickUpIsRefusedWhileAimingOrWhenTheTargetIsNotASmallItem()
    {
        AimAt(0, 3);
        WaitForTargetAndPress(KeyCode.Space);
        // The coin is the target, yet aiming blocks the pickup.
        Assert.That(_scene.Interaction.closestTarget, Is.EqualTo(_scene.Coin.transform));
        Assert.That(_scene.Inventory.items, Is.Empty, "aiming");

        _scene.Aim.Release();
        _scene.Move.SetValue(new Vector2(1, 0));
        // Walking +x for 10 frames and then stopping is expected to make the crate the closest
        // target.
        Frames(10);
        _scene.Move.SetValue(new Vector2(0, 0));
        WaitForTargetAndPress(KeyCode.Space);
        Assert.That(_scene.Interaction.closestTarget, Is.EqualTo(_scene.Crate.transform));
        Assert.That(_scene.Inventory.items, Is.Empty, "the crate is no small item");
    }

    [Test]
    public void TheClosestTargetIsTheNearestInsideTheViewRadiusAndAngle()
    {
        // With the key at 2.5 and both inside the view, the coin must still be nearer.
        _scene.Key.transform.position = new Vector3(0, 0, 2.5f);
        Frames(15);
        Assert.That(_scene.Interaction.closestTarget, Is.EqualTo(_scene.Coin.transform), "nearest of two in view");

        _scene.Key.transform.position = new Vector3(0, 0, -1);
        _scene.Coin.transform.position = new Vector3(0, 0, 3.5f);
        Frames(15);
        // The key at z = -1 is outside the view angle and the coin at 3.5 is beyond the radius, so
        // no target remains.
        Assert.That(_scene.Interaction.closestTarget, Is.Null, "one behind, one beyond the radius");
    }

    [Test]
    public void TheRemotePlayersCopyIgnoresTheSharedInput()
    {
        Frames(1);
        // Reflection writes Mirror's isLocalPlayer to false, so the controller behaves as a remote
        // copy while the shared actions are pressed.
        typeof(Mirror.NetworkBehaviour).GetProperty("isLocalPlayer").SetValue(Controller, false);
        _scene.Aim.Press();
        _scene.Crouch.Press();
        Frames(1);
        Assert.That((Controller.CurrentMoveState, Controller.CurrentPostureState), Is.EqualTo((MoveState.Free, PostureState.Standing)));
    }

    [Test]
    public void AimAndCrouchAreIgnoredWhileThePlayerCannotMove()
    {
        Frames(1);
        Controller.TriggerRagdoll();
        _scene.Aim.Press();
        _scene.Crouch.Press();
        Controller.TriggerStandUp();
        // Aim and crouch pressed while the player cannot move must not take effect later, even
        // after stand-up and 80 frames.
        Frames(80);
        Assert.That((Controller.CurrentMoveState, Controller.CurrentPostureState), Is.EqualTo((MoveState.Free, PostureState.Standing)));
    }
}
