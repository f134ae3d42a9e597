// The start: does the loader's and the game's part to run the Runes plugin on the stand-in host (stubs/).
// Usage: dotnet run --project example -- <KEYSTONE_ID> [hits = 6] [damage per hit = 40] [idle seconds = 8]
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;
using Runes;

// The Id is upper-cased and matched against "KEYSTONE_" + Id below; a count or damage that is not
// a number makes Parse throw.
string id = args.Length > 0 ? args[0].ToUpperInvariant() : "CONQUEROR";
int hits = args.Length > 1 ? int.Parse(args[1]) : 6;
float damage = args.Length > 2 ? float.Parse(args[2]) : 40f;
int idleSeconds = args.Length > 3 ? int.Parse(args[3]) : 8;

// the loader: a config folder, then the plugin on its GameObject
Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
// Both of these are set before the plugin exists: the BaseUnityPlugin constructor reads
// Paths.ConfigPath to place its .cfg file, and AddComponent on an active object runs Awake at
// once.
NetworkServer.active = true;
new GameObject("BepInEx_Manager").AddComponent<KeystonePlugin>();

// the game: its survivors and a monster, then its content loading
var survivors = new[] { GameAssets.BodyPrefab("CommandoBody", 12f, 110f), GameAssets.BodyPrefab("HuntressBody", 12f, 90f), GameAssets.BodyPrefab("MageBody", 12f, 100f) };
var lemurian = GameAssets.BodyPrefab("LemurianBody", 11f, 300f);
// The plugin must already be added, as only providers registered by now are loaded. The prefabs
// stay inactive, so no body sizes its buff array before BuffCatalog is filled.
ContentManager.LoadContent(GameAssets.Pack(survivors));

// Strips markup, so "<style=x>40%</style>" prints as "40%".
string Text(string token) => Regex.Replace(Language.GetString(token), "<[^>]*>", "");
foreach (var prefab in survivors) Console.WriteLine($"{prefab.name}: {(KeystoneAPI.HasKeystoneSlot(prefab.GetComponent<CharacterBody>()) ? "Keystone slot" : "no slot")}");
// Single throws unless the body has exactly one GenericSkill named "Keystone".
GenericSkill KeystoneSlot(GameObject body) => body.GetComponents<GenericSkill>().Single(s => s.skillName == "Keystone");
var slot = KeystoneSlot(survivors[0]);
foreach (var variant in slot.skillFamily.variants) Console.WriteLine($"  {variant.skillDef.skillName}: {Text(variant.skillDef.skillNameToken)}: {Text(variant.skillDef.skillDescriptionToken)}");

// No match leaves null, ending the run with exit code 1.
var keystone = slot.skillFamily.variants.Select(v => v.skillDef).FirstOrDefault(s => s.skillName == "KEYSTONE_" + id);
if (keystone == null) {
    Console.WriteLine($"There is no keystone with the Id {id}.");
    return 1;
}

CharacterBody Spawn(GameObject bodyPrefab, TeamIndex team, float x) {
    var master = new GameObject(bodyPrefab.name + "Master").AddComponent<CharacterMaster>();
    master.bodyPrefab = bodyPrefab;
    master.teamIndex = team;
    return master.SpawnBody(new Vector3(x, 0f, 0f));
}

var survivor = Spawn(survivors[0], TeamIndex.Player, 0f);
// Only the spawned copy gets the keystone; the prefab keeps its default variant.
KeystoneSlot(survivor.gameObject).SetBaseSkill(keystone);
var enemies = new[] { Spawn(lemurian, TeamIndex.Monster, 8f), Spawn(lemurian, TeamIndex.Monster, 15f) };
Console.WriteLine($"\n{survivor.gameObject.name} with {Text(keystone.skillNameToken)} ({KeystoneAPI.GetKeystone(survivor)}), {hits} hits of {damage}:");

var keystoneBuffs = new[] { KeystoneAPI.ConquerorBuff, KeystoneAPI.LethalTempoBuff, KeystoneAPI.StormraidersSurgeBuff, KeystoneAPI.ElectrocuteBuff, KeystoneAPI.GraspReadyBuff, KeystoneAPI.GraspHealthBuff };
void Print(string when) {
    var buffs = keystoneBuffs.Where(b => survivor.GetBuffCount(b) > 0).Select(b => $"{b.name} x{survivor.GetBuffCount(b)}");
    Console.WriteLine($"{when,-9} buffs [{string.Join(", ", buffs)}] damage {survivor.damage:0.###} attack speed {survivor.attackSpeed:0.###} " +
        $"move speed {survivor.moveSpeed:0.###} health {survivor.healthComponent.health:0.#}/{survivor.maxHealth:0.#} " +
        $"enemies {string.Join(" ", enemies.Select(e => e.healthComponent.health.ToString("0.#")))}");
}

for (int hit = 1; hit <= hits; hit++) {
    // The search is rebuilt for each hit, so a dead enemy drops out: at 40 per hit with nothing
    // added, the lemurian at x 8 falls on hit 8 and hit 9 goes to the one at x 15.
    var search = new BullseyeSearch { searchOrigin = survivor.corePosition, teamMaskFilter = TeamMask.GetEnemyTeams(TeamIndex.Player), sortMode = BullseyeSearch.SortMode.Distance };
    search.RefreshCandidates();
    var target = search.GetResults().FirstOrDefault();
    // With no enemy left the hit is skipped but still printed.
    if (target) target.healthComponent.TakeDamage(new DamageInfo { attacker = survivor.gameObject, damage = damage, procCoefficient = 1f, position = target.transform.position });
    Print($"hit {hit}");
    // 0.5 s is 25 fixed steps of 0.02 s, during which expired timed buffs end.
    Time.Advance(0.5f);
}
for (int second = 1; second <= idleSeconds; second++) {
    Time.Advance(1f);
    Print($"idle {second}s");
}
return 0;
