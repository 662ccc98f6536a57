// A Low Gravity day on a small stand-in moon: the plug-in loaded as BepInEx loads it, the Low Gravity weather set
// through its ModMenu tab in orbit, a landing, some seconds of the day, and the take-off. Settings come from
// BepInEx/config/SelriTix.LowGravity.cfg when that file exists.
using System;
using UnityEngine;

var moon = Moon.Build();
Engine.Frame();
var player = moon.Player;
var enemy = moon.Enemy;
Console.WriteLine($"In orbit: gravity {Physics.gravity}, jump force {player.jumpForce:F1}");
Console.WriteLine($"ModMenu: {Moon.Press("Low Gravity today on this moon")}");

moon.Land();
Engine.Frame();
Console.WriteLine($"Landed: gravity {Physics.gravity}, jump force {player.jumpForce:F1}");

player.thisController.isGrounded = false;
player.fallValue = player.fallValueUncapped = player.jumpForce;
Engine.Run(1f);
Console.WriteLine($"One second into a jump: fall speed {player.fallValue:F1} (at normal gravity {player.jumpForce - LowGravity.Gravity.VanillaGravity:F1})");
player.thisController.isGrounded = true;
Engine.Frame();

var item = Moon.Drop(new Vector3(-4f, 0.2f, -12f), 40);
var frames = 0;
for (; !item.reachedFloorTarget; frames++) Engine.Frame();
Console.WriteLine($"A dropped item took {frames} frames to fall a metre (11 at normal speed)");

var cruiser = moon.Cruiser.mainRigidbody;
cruiser.velocity = Vector3.zero;
Engine.Run(1f);
Console.WriteLine($"The cruiser after a second's fall: {cruiser.velocity.y:F2} m/s (normal gravity gives -9.81)");

Engine.Run(12f);
Console.WriteLine($"Monsters: animator speed {enemy.creatureAnimator.speed:F2}, acceleration {enemy.agent.acceleration:F1}, " +
                  $"turning {enemy.agent.angularSpeed:F0}, model {enemy.creatureAnimator.transform.localPosition.y:F2} above its place");
Console.WriteLine($"Item drift: {LowGravity.Drift.Started} started, {LowGravity.Drift.Landed} landed, " +
                  $"{moon.Host.CustomMessagingManager.Sent.Count} sent to the client");
foreach (var scrap in moon.Scrap) Console.WriteLine($"  {scrap.name} is at {scrap.transform.position}");

moon.TakeOff();
Engine.Frame();
Console.WriteLine($"Back in orbit: gravity {Physics.gravity}, jump force {player.jumpForce:F1}, " +
                  $"animator speed {enemy.creatureAnimator.speed:F2}, acceleration {enemy.agent.acceleration:F1}");
