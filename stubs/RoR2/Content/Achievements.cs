// Stand-in for RoR2's achievements, unlockables, survivors, user profiles, local users and loadouts.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using RoR2.Achievements;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public class UnlockableDef : ScriptableObject
    {
        public UnlockableIndex index = UnlockableIndex.None;
        public string cachedName;
        public string nameToken = "";
        public GameObject displayModelPrefab;
        public Sprite achievementIcon;
        public bool hidden;
        public int sortScore;
        public Func<string> getHowToUnlockString = () => "";
        public Func<string> getUnlockedString = () => "";
    }

    public class SurvivorDef : ScriptableObject
    {
        public SurvivorIndex survivorIndex = SurvivorIndex.None;
        public string cachedName;
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public UnlockableDef unlockableDef;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
        public bool hidden;
    }

    public struct AchievementIndex
    {
        public int intValue;
    }

    public class AchievementDef
    {
        public AchievementIndex index;
        public string identifier;
        public string unlockableRewardIdentifier;
        public string prerequisiteAchievementIdentifier;
        public string nameToken;
        public string descriptionToken;
        public Sprite achievedIcon;
        public Type type;
        public Type serverTrackerType;
        public uint lunarCoinReward;
        public string[] childAchievementIdentifiers = new string[0];
    }

    public static class AchievementManager
    {
        private static readonly List<AchievementDef> defs = new List<AchievementDef>();
        private static readonly Dictionary<LocalUser, UserAchievementManager> managers = new Dictionary<LocalUser, UserAchievementManager>();
        public static event Action onAchievementsRegistered;
        public static IEnumerable<AchievementDef> allAchievementDefs => defs;

        // Finds every [RegisterAchievement] class in the loaded assemblies and makes its AchievementDef.
        public static void RegisterAll()
        {
            defs.Clear();
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch { continue; }
                foreach (var t in types)
                {
                    if (t.IsAbstract || !typeof(BaseAchievement).IsAssignableFrom(t)) continue;
                    RegisterAchievementAttribute attr;
                    try { attr = t.GetCustomAttribute<RegisterAchievementAttribute>(false); }
                    catch { continue; }
                    if (attr == null || defs.Any(d => d.identifier == attr.identifier)) continue;
                    var def = new AchievementDef
                    {
                        identifier = attr.identifier,
                        unlockableRewardIdentifier = attr.unlockableRewardIdentifier,
                        prerequisiteAchievementIdentifier = attr.prerequisiteAchievementIdentifier,
                        lunarCoinReward = attr.lunarCoinReward,
                        serverTrackerType = attr.serverTrackerType,
                        type = t,
                        nameToken = "ACHIEVEMENT_" + attr.identifier.ToUpperInvariant() + "_NAME",
                        descriptionToken = "ACHIEVEMENT_" + attr.identifier.ToUpperInvariant() + "_DESCRIPTION",
                    };
                    def.index = new AchievementIndex { intValue = defs.Count };
                    var unlockable = UnlockableCatalog.GetUnlockableDef(def.unlockableRewardIdentifier);
                    if (unlockable)
                    {
                        def.achievedIcon = unlockable.achievementIcon;
                        unlockable.getHowToUnlockString = () => Language.GetString(def.nameToken) + "\n" + Language.GetString(def.descriptionToken);
                        unlockable.getUnlockedString = () => Language.GetString(def.nameToken);
                    }
                    defs.Add(def);
                }
            }
            foreach (var d in defs)
                d.childAchievementIdentifiers = defs.Where(c => c.prerequisiteAchievementIdentifier == d.identifier).Select(c => c.identifier).ToArray();
            onAchievementsRegistered?.Invoke();
            foreach (var m in managers.Values) m.Refresh();
        }

        public static AchievementDef GetAchievementDef(string achievementIdentifier) => defs.FirstOrDefault(d => d.identifier == achievementIdentifier);
        public static AchievementDef GetAchievementDefFromUnlockable(string unlockableRewardIdentifier) =>
            defs.FirstOrDefault(d => d.unlockableRewardIdentifier == unlockableRewardIdentifier);
        public static UserAchievementManager GetUserAchievementManager(LocalUser user) =>
            user != null && managers.TryGetValue(user, out var m) ? m : null;

        internal static void OnLocalUserAdded(LocalUser user)
        {
            var m = new UserAchievementManager(user);
            managers[user] = m;
            m.Refresh();
        }

        internal static void Tick()
        {
            foreach (var m in managers.Values.ToList()) m.Update();
        }
    }

    // The achievements of one local user: installed while not achieved, tracking the body requirement.
    public class UserAchievementManager
    {
        public readonly LocalUser localUser;
        private readonly List<BaseAchievement> achievements = new List<BaseAchievement>();
        public UserProfile userProfile => localUser.userProfile;

        public UserAchievementManager(LocalUser user) { localUser = user; }

        internal void Refresh()
        {
            foreach (var def in AchievementManager.allAchievementDefs)
            {
                if (achievements.Any(a => a.achievementDef == def)) continue;
                if (userProfile != null && userProfile.HasAchievement(def.identifier)) continue;
                if (!string.IsNullOrEmpty(def.prerequisiteAchievementIdentifier) && (userProfile == null || !userProfile.HasAchievement(def.prerequisiteAchievementIdentifier))) continue;
                BaseAchievement a;
                try { a = (BaseAchievement)Activator.CreateInstance(def.type, true); }
                catch (Exception e) { EngineLoop.LogException(e); continue; }
                a.owner = this;
                a.achievementDef = def;
                achievements.Add(a);
                try
                {
                    a.OnInstall();
                    a.UpdateBodyRequirement();
                }
                catch (Exception e) { EngineLoop.LogException(e); }
            }
        }

        internal void Update()
        {
            foreach (var a in achievements.ToList())
            {
                try { a.UpdateBodyRequirement(); }
                catch (Exception e) { EngineLoop.LogException(e); }
            }
        }

        internal void OnGranted(BaseAchievement a)
        {
            achievements.Remove(a);
            try
            {
                a.SetServerTracked(false);
                if (a.meetsBodyRequirement && a.requiredBodyIndex != BodyIndex.None) a.OnBodyRequirementBroken();
                a.OnUninstall();
            }
            catch (Exception e) { EngineLoop.LogException(e); }
            Refresh();
        }

        internal void Dispose()
        {
            foreach (var a in achievements.ToList())
            {
                try { a.SetServerTracked(false); a.OnUninstall(); }
                catch (Exception e) { EngineLoop.LogException(e); }
            }
            achievements.Clear();
        }
    }

    public class UserProfile
    {
        public static UserProfile defaultProfile;
        public static event Action<UserProfile, UnlockableDef> onUnlockableGranted;
        public static event Action<UserProfile, string> onAchievementGranted;
        public static event Action<UserProfile> onLoadoutChangedGlobal;
        public event Action onLoadoutChanged;

        public string name = "Player";
        public string fileName;
        public bool canSave;
        public bool isClaimed;
        public ulong coins;
        public ulong totalCollectedCoins;
        public readonly List<string> achievementsList = new List<string>();
        public readonly List<UnlockableDef> unlockables = new List<UnlockableDef>();
        public readonly List<string> unlockableNames = new List<string>();
        public readonly Loadout loadout = new Loadout();
        public SurvivorDef survivorPreference;

        public UserProfile() { }

        public UserProfile(UserProfile src)
        {
            if (src == null) return;
            name = src.name;
            canSave = src.canSave;
            coins = src.coins;
            achievementsList.AddRange(src.achievementsList);
            unlockables.AddRange(src.unlockables);
            unlockableNames.AddRange(src.unlockableNames);
            src.loadout.Copy(loadout);
            survivorPreference = src.survivorPreference;
        }

        public static void LoadDefaultProfile()
        {
            defaultProfile = new UserProfile { name = "Default", canSave = false };
        }

        public bool HasUnlockable(UnlockableDef unlockableDef) =>
            !unlockableDef || unlockables.Contains(unlockableDef) || unlockableNames.Contains(unlockableDef.cachedName);

        public void GrantUnlockable(UnlockableDef unlockableDef)
        {
            if (!unlockableDef || unlockables.Contains(unlockableDef)) return;
            unlockables.Add(unlockableDef);
            if (!unlockableNames.Contains(unlockableDef.cachedName)) unlockableNames.Add(unlockableDef.cachedName);
            RequestEventualSave();
            onUnlockableGranted?.Invoke(this, unlockableDef);
        }

        public void GrantUnlockable(string unlockableName)
        {
            var def = UnlockableCatalog.GetUnlockableDef(unlockableName);
            if (def) GrantUnlockable(def);
            else if (!string.IsNullOrEmpty(unlockableName) && !unlockableNames.Contains(unlockableName))
            {
                unlockableNames.Add(unlockableName);
                RequestEventualSave();
            }
        }

        public void RevokeUnlockable(UnlockableDef unlockableDef)
        {
            unlockables.Remove(unlockableDef);
            if (unlockableDef) unlockableNames.Remove(unlockableDef.cachedName);
            RequestEventualSave();
        }

        public bool HasAchievement(string achievementName) => achievementsList.Contains(achievementName);

        public void AddAchievement(string achievementName, bool isExternal)
        {
            if (HasAchievement(achievementName)) return;
            achievementsList.Add(achievementName);
            var def = AchievementManager.GetAchievementDef(achievementName);
            if (def != null)
            {
                GrantUnlockable(def.unlockableRewardIdentifier);
                coins += def.lunarCoinReward;
            }
            RequestEventualSave();
            onAchievementGranted?.Invoke(this, achievementName);
        }

        public void RevokeAchievement(string achievementName)
        {
            achievementsList.Remove(achievementName);
            RequestEventualSave();
        }

        public void CopyLoadout(Loadout dest) => loadout.Copy(dest);

        public void SetLoadout(Loadout newLoadout)
        {
            newLoadout.Copy(loadout);
            onLoadoutChanged?.Invoke();
            onLoadoutChangedGlobal?.Invoke(this);
        }

        // The game keeps a profile as UserProfiles/<fileName>.xml; here under the game folder (the data folder's parent).
        static string FilePath(string fileName) => Path.Combine(Path.GetDirectoryName(Application.dataPath), "UserProfiles", fileName + ".xml");

        // Writes the profile's name, coins, achievements and unlockables (a profile that cannot save keeps them in memory).
        public void RequestEventualSave()
        {
            if (!canSave || string.IsNullOrEmpty(fileName)) return;
            // Each call writes the file at once in this stub, whereas the game's
            // RequestEventualSave only marks the profile so that a later save pass writes it.
            var path = FilePath(fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            new XElement("UserProfile", new XElement("name", name), new XElement("coins", coins),
                new XElement("achievementsList", string.Join(" ", achievementsList)),
                new XElement("stats", unlockableNames.Select(u => new XElement("unlock", u)))).Save(path);
        }

        // The saved profile of that file name (null when there is none yet); unlockables by name, as the catalog knows them.
        public static UserProfile Load(string fileName)
        {
            var path = FilePath(fileName);
            if (!File.Exists(path)) return null;
            var xml = XElement.Load(path);
            var profile = new UserProfile { fileName = fileName, canSave = true, name = (string)xml.Element("name") ?? "Player", coins = (ulong?)xml.Element("coins") ?? 0 };
            profile.achievementsList.AddRange(((string)xml.Element("achievementsList") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries));
            foreach (var unlock in xml.Element("stats")?.Elements("unlock") ?? Enumerable.Empty<XElement>())
            {
                profile.unlockableNames.Add(unlock.Value);
                var def = UnlockableCatalog.GetUnlockableDef(unlock.Value);
                if (def) profile.unlockables.Add(def);
            }
            return profile;
        }
    }

    public class Loadout
    {
        public class BodyLoadoutManager
        {
            internal readonly Dictionary<BodyIndex, Dictionary<int, uint>> skills = new Dictionary<BodyIndex, Dictionary<int, uint>>();
            internal readonly Dictionary<BodyIndex, uint> skins = new Dictionary<BodyIndex, uint>();

            public uint GetSkillVariant(BodyIndex bodyIndex, int skillSlot)
            {
                if (skills.TryGetValue(bodyIndex, out var d) && d.TryGetValue(skillSlot, out var v)) return v;
                return DefaultVariant(bodyIndex, skillSlot);
            }

            public void SetSkillVariant(BodyIndex bodyIndex, int skillSlot, uint skillVariant)
            {
                if (!skills.TryGetValue(bodyIndex, out var d)) skills[bodyIndex] = d = new Dictionary<int, uint>();
                d[skillSlot] = skillVariant;
            }

            public uint GetSkinIndex(BodyIndex bodyIndex) => skins.TryGetValue(bodyIndex, out var s) ? s : 0u;
            public void SetSkinIndex(BodyIndex bodyIndex, uint skinIndex) => skins[bodyIndex] = skinIndex;

            public static uint DefaultVariant(BodyIndex bodyIndex, int skillSlot)
            {
                var slots = BodyCatalog.GetBodyPrefabSkillSlots(bodyIndex);
                if (skillSlot < 0 || skillSlot >= slots.Length) return 0;
                var family = slots[skillSlot].skillFamily;
                return family ? family.defaultVariantIndex : 0u;
            }

            public void Copy(BodyLoadoutManager dest)
            {
                dest.skills.Clear();
                foreach (var kv in skills) dest.skills[kv.Key] = new Dictionary<int, uint>(kv.Value);
                dest.skins.Clear();
                foreach (var kv in skins) dest.skins[kv.Key] = kv.Value;
            }

            // Locked variants and skins fall back to the defaults, as the game does.
            public void EnforceUnlockables(UserProfile profile)
            {
                foreach (var body in skills.Keys.ToList())
                {
                    var slots = BodyCatalog.GetBodyPrefabSkillSlots(body);
                    foreach (var slot in skills[body].Keys.ToList())
                    {
                        var v = skills[body][slot];
                        var family = slot < slots.Length ? slots[slot].skillFamily : null;
                        if (!family || family.variants == null || v >= family.variants.Length) { skills[body].Remove(slot); continue; }
                        var unlock = family.variants[v].unlockableDef;
                        if (unlock && profile != null && !profile.HasUnlockable(unlock)) skills[body].Remove(slot);
                    }
                }
                foreach (var body in skins.Keys.ToList())
                {
                    var bodySkins = BodyCatalog.GetBodySkins(body);
                    var s = skins[body];
                    if (s >= bodySkins.Length) { skins.Remove(body); continue; }
                    var unlock = bodySkins[s].unlockableDef;
                    if (unlock && profile != null && !profile.HasUnlockable(unlock)) skins.Remove(body);
                }
            }
        }

        public readonly BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();

        public void Copy(Loadout dest) => bodyLoadoutManager.Copy(dest.bodyLoadoutManager);
        public void EnforceUnlockables(UserProfile profile) => bodyLoadoutManager.EnforceUnlockables(profile);
        public void Clear()
        {
            bodyLoadoutManager.skills.Clear();
            bodyLoadoutManager.skins.Clear();
        }

        public XElement ToXml(string elementName)
        {
            var root = new XElement(elementName);
            var bodies = new XElement("BodyLoadouts");
            foreach (var body in bodyLoadoutManager.skills.Keys.Union(bodyLoadoutManager.skins.Keys))
            {
                var e = new XElement("BodyLoadout", new XAttribute("bodyName", BodyCatalog.GetBodyName(body) ?? ((int)body).ToString()));
                if (bodyLoadoutManager.skins.TryGetValue(body, out var skin)) e.Add(new XElement("Skin", skin));
                if (bodyLoadoutManager.skills.TryGetValue(body, out var d))
                    foreach (var kv in d) e.Add(new XElement("Skill", new XAttribute("slot", kv.Key), kv.Value));
                bodies.Add(e);
            }
            root.Add(bodies);
            return root;
        }

        public bool FromXml(XElement element)
        {
            Clear();
            var bodies = element.Element("BodyLoadouts");
            if (bodies == null) return false;
            foreach (var e in bodies.Elements("BodyLoadout"))
            {
                var name = (string)e.Attribute("bodyName");
                var body = BodyCatalog.FindBodyIndex(name);
                if (body == BodyIndex.None && int.TryParse(name, out var n)) body = (BodyIndex)n;
                if (body == BodyIndex.None) continue;
                var skin = e.Element("Skin");
                if (skin != null) bodyLoadoutManager.SetSkinIndex(body, uint.Parse(skin.Value));
                foreach (var s in e.Elements("Skill")) bodyLoadoutManager.SetSkillVariant(body, (int)s.Attribute("slot"), uint.Parse(s.Value));
            }
            return true;
        }
    }

    public class LocalUser
    {
        public int id;
        public UserProfile userProfile;
        public NetworkUser currentNetworkUser;
        public CameraRigController cameraRigController;
        public RoR2.UI.MPEventSystem eventSystem;
        public Rewired.Player inputPlayer;
        public event Action onBodyChanged;
        public event Action onMasterChanged;
        public event Action<NetworkUser> onNetworkUserFound;
        public event Action<NetworkUser> onNetworkUserLost;

        public CharacterMaster cachedMaster => currentNetworkUser ? currentNetworkUser.master : null;
        public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;
        public GameObject cachedBodyObject => cachedBody ? cachedBody.gameObject : null;

        private CharacterBody lastBody;
        private CharacterMaster lastMaster;

        internal void LinkNetworkUser(NetworkUser user)
        {
            currentNetworkUser = user;
            onNetworkUserFound?.Invoke(user);
        }

        internal void Poll()
        {
            var m = cachedMaster;
            if (m != lastMaster)
            {
                lastMaster = m;
                onMasterChanged?.Invoke();
            }
            var b = cachedBody;
            if (b != lastBody)
            {
                lastBody = b;
                onBodyChanged?.Invoke();
            }
        }
    }

    public static class LocalUserManager
    {
        private static readonly List<LocalUser> users = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = users.AsReadOnly();
        public static event Action<LocalUser> onUserSignIn;
        public static event Action onLocalUsersUpdated;
        public static bool isAnyUserSignedIn => users.Count > 0;
        private static bool wired;

        public static LocalUser GetFirstLocalUser() => users.Count > 0 ? users[0] : null;

        public static void AddMainUser(UserProfile userProfile) => AddUser(userProfile);

        public static LocalUser AddUser(UserProfile userProfile)
        {
            if (!wired)
            {
                wired = true;
                EngineLoop.onFixedUpdate += Poll;
            }
            var user = new LocalUser { id = users.Count, userProfile = userProfile };
            user.eventSystem = RoR2.UI.MPEventSystem.Create(user);
            userProfile.isClaimed = true;
            users.Add(user);
            AchievementManager.OnLocalUserAdded(user);
            onUserSignIn?.Invoke(user);
            onLocalUsersUpdated?.Invoke();
            return user;
        }

        private static void Poll()
        {
            foreach (var u in users.ToList()) u.Poll();
            AchievementManager.Tick();
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAchievementAttribute : Attribute
    {
        public readonly string identifier;
        public readonly string unlockableRewardIdentifier;
        public readonly string prerequisiteAchievementIdentifier;
        public readonly uint lunarCoinReward;
        public readonly Type serverTrackerType;

        public RegisterAchievementAttribute(string identifier, string unlockableRewardIdentifier, string prerequisiteAchievementIdentifier, uint lunarCoinReward, Type serverTrackerType = null)
        {
            this.identifier = identifier;
            this.unlockableRewardIdentifier = unlockableRewardIdentifier;
            this.prerequisiteAchievementIdentifier = prerequisiteAchievementIdentifier;
            this.lunarCoinReward = lunarCoinReward;
            this.serverTrackerType = serverTrackerType;
        }

        public RegisterAchievementAttribute(string identifier, string unlockableRewardIdentifier, string prerequisiteAchievementIdentifier, Type serverTrackerType = null)
            : this(identifier, unlockableRewardIdentifier, prerequisiteAchievementIdentifier, 0u, serverTrackerType)
        {
        }
    }
}

namespace RoR2.Achievements
{
    public abstract class BaseAchievement
    {
        public UserAchievementManager owner;
        public AchievementDef achievementDef;
        public bool shouldGrant;
        public BodyIndex requiredBodyIndex { get; private set; } = BodyIndex.None;
        private bool bodyRequirementLookedUp;
        private bool bodyMet;
        private BaseServerAchievement serverTracker;

        public LocalUser localUser => owner?.localUser;
        public UserProfile userProfile => owner?.userProfile;
        public NetworkUser networkUser => localUser?.currentNetworkUser;
        public bool meetsBodyRequirement => bodyMet;

        public virtual void OnInstall() { }
        public virtual void OnUninstall() { }
        public virtual BodyIndex LookUpRequiredBodyIndex() => BodyIndex.None;
        public virtual void OnBodyRequirementMet() { }
        public virtual void OnBodyRequirementBroken() { }
        public virtual void OnGranted() { }

        internal void UpdateBodyRequirement()
        {
            if (!bodyRequirementLookedUp)
            {
                bodyRequirementLookedUp = true;
                requiredBodyIndex = LookUpRequiredBodyIndex();
            }
            bool met;
            if (requiredBodyIndex == BodyIndex.None) met = true;
            else
            {
                var body = localUser?.cachedBody;
                met = body && body.bodyIndex == requiredBodyIndex;
            }
            if (met == bodyMet) return;
            bodyMet = met;
            if (met) OnBodyRequirementMet();
            else OnBodyRequirementBroken();
        }

        public void Grant()
        {
            if (shouldGrant) return;
            shouldGrant = true;
            userProfile?.AddAchievement(achievementDef.identifier, true);
            OnGranted();
            owner?.OnGranted(this);
        }

        public void SetServerTracked(bool shouldTrack)
        {
            if (shouldTrack == (serverTracker != null)) return;
            if (shouldTrack)
            {
                if (achievementDef?.serverTrackerType == null) return;
                var tracker = (BaseServerAchievement)Activator.CreateInstance(achievementDef.serverTrackerType, true);
                tracker.achievementDef = achievementDef;
                tracker.networkUser = networkUser;
                serverTracker = tracker;
                tracker.OnInstall();
            }
            else
            {
                var tracker = serverTracker;
                serverTracker = null;
                tracker.OnUninstall();
            }
        }
    }

    public abstract class BaseServerAchievement
    {
        public NetworkUser networkUser;
        public AchievementDef achievementDef;

        public virtual void OnInstall() { }
        public virtual void OnUninstall() { }
    }
}
