// The start example: loads the plug-in as the mod loader does and plays one hosted session on the stand-in game.
// Run it twice on one folder: the first run saves a checkpoint, the second resumes it and saves again.
using System.Text.RegularExpressions;
using GTFO.PersistentCheckpoint.Example;
using LevelGeneration;
using Player;
using SNetwork;

Host.LoadPlugin(args.Length > 0 ? args[0] : Path.Combine(Environment.CurrentDirectory, "BepInEx", "config"));
Host.OpenLobby();
Host.SelectExpedition(Environment.TickCount & 0xFFFF);
var resume = Host.SetupLoadout();
Console.WriteLine(resume.IsVisible
    ? $"Lobby: {Regex.Replace(resume.m_btnText.text, "<.*?>", string.Empty)}"
    : "Lobby: no checkpoint to resume.");

GS_Lobby.TryStartLevelTrigger();
// Ten seconds of frames: any recall, its door preparation and the canonical all-player recall finish in them.
Host.Frames(100);
var doors = Enumerable.Range(1, Host.Expedition.DoorCount).Select(Host.Door).ToList();
var agent = PlayerManager.GetLocalPlayerAgent()!;
Console.WriteLine($"In level: clock {Clock.ExpeditionProgressionTime:F1} s, host health {agent.Damage.Health:F1}, " + string.Join(", ",
    doors.Select(door => $"{door.name} {Host.DoorState(door)}" +
        (door.m_destructionComp!.TryCast<LG_WeakDoor_Destruction>()!.SkinnedDoorEnabled ? " (repaired)" : ""))));

// Play on: time passes, the host is hurt, a door is blown open, and the game captures its checkpoint.
Clock.ExpeditionProgressionTime += 60f;
agent.Damage.Health -= 5f;
Host.DestroyDoor(doors[1]);
SNet.Capture.CaptureGameState(eBufferType.CHECKPOINT);
Host.Quit();
