// Stand-in for the Wwise sound engine's Unity API: no sound; posted events, RTPCs and banks are recorded.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public enum AKRESULT
{
    AK_NotImplemented = 0,
    AK_Success = 1,
    AK_Fail = 2,
    AK_PartialSuccess = 3,
    AK_NotCompatible = 4,
    AK_AlreadyConnected = 5,
    AK_InvalidFile = 7,
    AK_IDNotFound = 15,
    AK_InvalidParameter = 31,
    AK_BankAlreadyLoaded = 58,
}

[Flags]
public enum AkCallbackType
{
    AK_EndOfEvent = 0x1,
    AK_EndOfDynamicSequenceItem = 0x2,
    AK_Marker = 0x4,
    AK_Duration = 0x8,
    AK_SpeakerVolumeMatrix = 0x10,
    AK_Starvation = 0x20,
    AK_MusicPlaylistSelect = 0x40,
    AK_MusicPlayStarted = 0x80,
    AK_MusicSyncBeat = 0x100,
    AK_MusicSyncBar = 0x200,
    AK_MusicSyncEntry = 0x400,
    AK_MusicSyncExit = 0x800,
    AK_MusicSyncGrid = 0x1000,
    AK_MusicSyncUserCue = 0x2000,
    AK_MusicSyncPoint = 0x4000,
    AK_MidiEvent = 0x10000,
    AK_EnableGetSourcePlayPosition = 0x100000,
}

public class AkCallbackInfo
{
    public IntPtr pCookie;
    public ulong gameObjID;
}

public class AkEventCallbackInfo : AkCallbackInfo
{
    public uint playingID;
    public uint eventID;
}

public class AkDurationCallbackInfo : AkEventCallbackInfo
{
    public float fDuration;
    public float fEstimatedDuration;
    public uint audioNodeID;
    public uint mediaID;
    public bool bStreaming;
}

public static class AkCallbackManager
{
    public delegate void EventCallback(object in_cookie, AkCallbackType in_type, AkCallbackInfo in_info);
}

public class AkGameObj : MonoBehaviour
{
    public bool isEnvironmentAware = true;
    public bool isStaticObject;
}

public class AkAudioListener : MonoBehaviour
{
    public class BaseListenerList
    {
        readonly List<AkAudioListener> listenerList = new List<AkAudioListener>();
        public List<AkAudioListener> ListenerList => listenerList;

        public bool Add(AkAudioListener listener)
        {
            if (listener == null || listenerList.Contains(listener)) return false;
            listenerList.Add(listener);
            return true;
        }

        public bool Remove(AkAudioListener listener) => listenerList.Remove(listener);
    }

    static readonly BaseListenerList defaultListeners = new BaseListenerList();
    public static BaseListenerList DefaultListeners => defaultListeners;
    public bool isDefaultListener = true;

    void OnEnable()
    {
        if (isDefaultListener) defaultListeners.Add(this);
    }

    void OnDisable()
    {
        defaultListeners.Remove(this);
    }
}

public static class AkBankManager
{
    public static readonly Dictionary<string, int> loaded = new Dictionary<string, int>();

    public static void LoadBank(string name, bool decodeBank, bool saveDecodedBank)
    {
        loaded.TryGetValue(name, out int count);
        loaded[name] = count + 1;
        AkSoundEngine.LoadBank(name, out _);
    }

    public static void UnloadBank(string name)
    {
        if (!loaded.TryGetValue(name, out int count)) return;
        if (count <= 1) { loaded.Remove(name); AkSoundEngine.UnloadBank(name, IntPtr.Zero); }
        else loaded[name] = count - 1;
    }
}

public static class AkSoundEngine
{
    public const uint AK_INVALID_PLAYING_ID = 0;
    public const ulong AK_INVALID_GAME_OBJECT = ulong.MaxValue;

    public class Playing
    {
        public uint playingId;
        public string name;
        public uint eventId;
        public GameObject gameObject;
        public ulong gameObjectId;
        public float startTime;
        public AkCallbackManager.EventCallback callback;
        public object cookie;
        public uint flags;
    }

    // Every posted event in order (name, emitter); the start and the mod's tests can read it.
    public static readonly List<(string name, GameObject gameObject)> posted = new List<(string name, GameObject gameObject)>();
    public static readonly Dictionary<uint, Playing> playing = new Dictionary<uint, Playing>();
    public static readonly List<uint> stopped = new List<uint>();
    public static readonly Dictionary<string, float> globalRtpc = new Dictionary<string, float>();
    public static readonly Dictionary<(ulong, string), float> rtpc = new Dictionary<(ulong, string), float>();
    public static readonly Dictionary<string, uint> banks = new Dictionary<string, uint>();
    public static readonly Dictionary<ulong, float> outputVolumes = new Dictionary<ulong, float>();
    public static bool initialized = true;
    public static string captureFile;
    public static event Action<string, GameObject, uint> onPost;
    static uint nextPlayingId = 1;

    public static bool IsInitialized() => initialized;

    // FNV-1 32-bit hash of the lower-case name, the way Wwise turns names into ids.
    public static uint GetIDFromString(string in_pszString)
    {
        if (in_pszString == null) return 0;
        uint hash = 2166136261;
        foreach (byte b in System.Text.Encoding.UTF8.GetBytes(in_pszString.ToLowerInvariant()))
        {
            hash *= 16777619;
            hash ^= b;
        }
        return hash;
    }

    public static ulong GetAkGameObjectID(GameObject gameObject) => gameObject == null ? AK_INVALID_GAME_OBJECT : unchecked((ulong)gameObject.GetInstanceID());

    static uint Post(string name, uint eventId, GameObject gameObject, ulong gameObjectId, uint flags, AkCallbackManager.EventCallback callback, object cookie)
    {
        posted.Add((name, gameObject));
        uint id = nextPlayingId++;
        playing[id] = new Playing
        {
            playingId = id, name = name, eventId = eventId, gameObject = gameObject, gameObjectId = gameObjectId,
            startTime = Time.time, callback = callback, cookie = cookie, flags = flags,
        };
        onPost?.Invoke(name, gameObject, id);
        // Wwise reports durations later through the callback manager, with the sound's real
        // length. Here the AK_Duration callback fires at once, inside the post, with fDuration and
        // fEstimatedDuration left at zero.
        if (callback != null && (flags & (uint)AkCallbackType.AK_Duration) != 0)
            callback(cookie, AkCallbackType.AK_Duration, new AkDurationCallbackInfo { playingID = id, eventID = eventId, gameObjID = gameObjectId });
        return id;
    }

    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID)
        => Post(in_pszEventName, GetIDFromString(in_pszEventName), in_gameObjectID, GetAkGameObjectID(in_gameObjectID), 0, null, null);

    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID, uint in_uFlags, AkCallbackManager.EventCallback in_pfnCallback, object in_pCookie)
        => Post(in_pszEventName, GetIDFromString(in_pszEventName), in_gameObjectID, GetAkGameObjectID(in_gameObjectID), in_uFlags, in_pfnCallback, in_pCookie);

    public static uint PostEvent(uint in_eventID, GameObject in_gameObjectID)
        => Post(in_eventID.ToString(), in_eventID, in_gameObjectID, GetAkGameObjectID(in_gameObjectID), 0, null, null);

    /// <summary>
    /// Events never end by themselves in this stub, so AK_EndOfEvent fires only when StopPlayingID
    /// ends the id, and the id stays in playing until then. Wwise sends it when the sound finishes.
    /// </summary>
    static void End(uint id)
    {
        if (!playing.TryGetValue(id, out var p)) return;
        playing.Remove(id);
        stopped.Add(id);
        if (p.callback != null && (p.flags & (uint)AkCallbackType.AK_EndOfEvent) != 0)
            p.callback(p.cookie, AkCallbackType.AK_EndOfEvent, new AkEventCallbackInfo { playingID = id, eventID = p.eventId, gameObjID = p.gameObjectId });
    }

    /// <summary>
    /// The transition duration is ignored: the id ends at once instead of fading out as in Wwise.
    /// </summary>
    public static void StopPlayingID(uint in_playingID, int in_uTransitionDuration) => End(in_playingID);

    /// <summary>
    /// Wwise gives a position only for events posted with AK_EnableGetSourcePlayPosition. Here any
    /// id still in playing gets the time since its post: posted at 2.0 s and asked at 3.25 s gives
    /// 1250 ms.
    /// </summary>
    public static AKRESULT GetSourcePlayPosition(uint in_PlayingID, out int out_puPosition)
    {
        if (playing.TryGetValue(in_PlayingID, out var p))
        {
            out_puPosition = (int)((Time.time - p.startTime) * 1000f);
            return AKRESULT.AK_Success;
        }
        out_puPosition = 0;
        return AKRESULT.AK_Fail;
    }

    public static AKRESULT SetRTPCValue(string in_pszRtpcName, float in_value)
    {
        globalRtpc[in_pszRtpcName] = in_value;
        return AKRESULT.AK_Success;
    }

    public static AKRESULT SetRTPCValue(string in_pszRtpcName, float in_value, GameObject in_gameObjectID)
    {
        if (in_gameObjectID == null) globalRtpc[in_pszRtpcName] = in_value;
        else rtpc[(GetAkGameObjectID(in_gameObjectID), in_pszRtpcName)] = in_value;
        return AKRESULT.AK_Success;
    }

    /// <summary>
    /// No file is read, so a missing bank still gives AK_Success where Wwise reports an error.
    /// </summary>
    public static AKRESULT LoadBank(string in_pszString, out uint out_bankID)
    {
        if (banks.TryGetValue(in_pszString, out out_bankID)) return AKRESULT.AK_BankAlreadyLoaded;
        out_bankID = GetIDFromString(Path.GetFileNameWithoutExtension(in_pszString));
        banks[in_pszString] = out_bankID;
        return AKRESULT.AK_Success;
    }

    // Records an in-memory bank (the bytes are not read) under a name; used by the sound-bank API.
    public static AKRESULT LoadBankFromMemory(string name, byte[] data, out uint out_bankID) => LoadBank(name, out out_bankID);

    public static AKRESULT UnloadBank(string in_pszString, IntPtr in_pInMemoryBankPtr)
    {
        return banks.Remove(in_pszString) ? AKRESULT.AK_Success : AKRESULT.AK_Fail;
    }

    /// <summary>
    /// The listener is ignored and one volume is kept per emitter, where Wwise sets it per emitter
    /// and listener pair.
    /// </summary>
    public static AKRESULT SetGameObjectOutputBusVolume(GameObject in_emitterID, GameObject in_listenerID, float in_fControlValue)
    {
        outputVolumes[GetAkGameObjectID(in_emitterID)] = in_fControlValue;
        return AKRESULT.AK_Success;
    }

    public static AKRESULT StartOutputCapture(string in_CaptureFileName)
    {
        captureFile = in_CaptureFileName;
        return AKRESULT.AK_Success;
    }

    // Writes the capture as a real but silent WAV file (a header and no samples).
    public static AKRESULT StopOutputCapture()
    {
        if (captureFile == null) return AKRESULT.AK_Fail;
        var file = captureFile;
        captureFile = null;
        try
        {
            var dir = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using (var w = new BinaryWriter(File.Create(file)))
            {
                w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
                w.Write(36);
                w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16);
                w.Write((short)1);
                w.Write((short)2);
                w.Write(48000);
                w.Write(48000 * 4);
                w.Write((short)4);
                w.Write((short)16);
                w.Write(System.Text.Encoding.ASCII.GetBytes("data"));
                w.Write(0);
            }
            return AKRESULT.AK_Success;
        }
        catch (IOException)
        {
            return AKRESULT.AK_Fail;
        }
    }
}
