// Part of the engine stand-in (a plain stand-in for the game engine, not the engine):
// its enums and attributes, with the engine's member names and values.
using System;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Plus = 43, Minus = 45,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52,
        Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Equals = 61, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105,
        J = 106, K = 107, L = 108, M = 109, N = 110, O = 111, P = 112, Q = 113, R = 114,
        S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        KeypadPlus = 270, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276
    }

    public enum LogType
    {
        Error = 0, Warning = 2, Log = 3, Exception = 4
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13
    }

    public enum ApplicationInstallMode
    {
        Unknown = 0
    }

    public enum DeviceType
    {
        Handheld = 1, Desktop = 3
    }

    public enum ScreenOrientation
    {
        LandscapeLeft = 3
    }

    public enum TouchPhase
    {
        Began = 0, Moved = 1, Ended = 3
    }

    public enum FilterMode
    {
        Bilinear = 1, Trilinear = 2
    }

    public enum TextureFormat
    {
        RGBA32 = 4, ARGB32 = 5
    }

    public enum FFTWindow
    {
        Rectangular = 0
    }

    // Names are part of saved settings (XmlSerializer writes them): keep the engine's.
    public enum AudioSpeakerMode
    {
        Raw = 0, Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7
    }

    public enum AudioType
    {
        UNKNOWN = 0, MPEG = 13, VORBIS = 14, WAV = 20
    }

    public enum RuntimeInitializeLoadType
    {
        BeforeSceneLoad = 1
    }

    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public class HeaderAttribute : Attribute
    {
        /// <summary>
        /// The header text is ignored in this stub; Unity keeps it in the attribute's header field.
        /// </summary>
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public class TooltipAttribute : Attribute
    {
        /// <summary>
        /// The tooltip text is dropped here as well; Unity stores it in the attribute's tooltip
        /// field.
        /// </summary>
        public TooltipAttribute(string tooltip)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        /// <summary>
        /// The load type is ignored in this stub, while Unity keeps it in loadType.
        /// </summary>
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType)
        {
        }
    }
}
