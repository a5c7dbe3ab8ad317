using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

// The start: loads the scene, then reads one command a line, runs frames and prints the player's state.
const string Commands = "move X Y, crouch, stand, aim, unaim, mouse X Y, throw, kick, pickup, drag, release, ragdoll, standup, damage N, heal N, wait N";
var scene = new PlayerScene();
Console.WriteLine($"commands: {Commands}");
Console.WriteLine(State());
string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    float Number(int index) => float.Parse(words[index], CultureInfo.InvariantCulture);
    var frames = 10;
    try
    {
        switch (words[0])
        {
            case "move": scene.Move.SetValue(new Vector2(Number(1), Number(2))); break;
            case "crouch": scene.Crouch.Press(); break;
            case "stand": scene.Crouch.Release(); break;
            case "aim": scene.Aim.Press(); break;
            case "unaim": scene.Aim.Release(); break;
            case "mouse": Input.mousePosition = new Vector3(Number(1), Number(2), 0); break;
            case "throw": scene.Throw.Press(); scene.Throw.Release(); break;
            case "kick": scene.Kick.Press(); scene.Kick.Release(); break;
            case "pickup": Input.PressKey(KeyCode.Space); break;
            case "drag": Input.PressKey(KeyCode.F); break;
            case "release": Input.PressKey(KeyCode.G); break;
            case "ragdoll": scene.Controller.TriggerRagdoll(); break;
            case "standup": scene.Controller.TriggerStandUp(); break;
            case "damage": scene.Health.TakeDamage((int)Number(1)); break;
            case "heal": scene.Health.GiveHealth((int)Number(1)); break;
            case "wait": frames = (int)Number(1); break;
            default: Console.WriteLine($"unknown command '{words[0]}'; commands: {Commands}"); continue;
        }
    }
    catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
    {
        Console.WriteLine($"'{line}' needs numbers; commands: {Commands}");
        continue;
    }
    Engine.RunFrames(frames);
    Console.WriteLine(State());
}

string State()
{
    var c = scene.Controller;
    var line = scene.Line;
    var target = scene.Interaction.closestTarget;
    var anim = scene.Animator;
    return $"t={Time.time:F2}s pos {c.transform.position} vel {scene.Body.linearVelocity} facing {scene.Model.forward} | " +
           $"posture {c.CurrentPostureState} move {c.CurrentMoveState} action {c.CurrentActionState} canMove {c.canMove} | " +
           $"collider {c.GetComponent<CapsuleCollider>().height:F1} head {(scene.Head.enabled ? "on" : "off")} | animator {(anim.enabled ? "on" : "off")} " +
           $"layers {anim.GetLayerWeight(1)}/{anim.GetLayerWeight(2)} strafe {anim.GetFloat("StrafeX"):F2},{anim.GetFloat("StrafeZ"):F2} | " +
           $"health {scene.Health.Health} dead {scene.Health.isDead} | target {(target ? target.gameObject.name : "none")} | " +
           $"held [{string.Join(", ", scene.Inventory.items.Select(i => i.name))}] | " +
           $"tethered {(line.enabled ? (line.positionCount - 1) / 2 : 0)} line {(line.enabled ? string.Join(" ", Enumerable.Range(0, line.positionCount).Select(line.GetPosition)) : "off")}";
}
