// Stand-in for the Unity engine, which is not on these machines and is not rebuilt: only the
// members ZalvaNo calls, each doing the plain thing. Application, Debug and Resources.
using System;
using System.IO;

namespace UnityEngine
{
    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaCarrierDataNetwork,
        ReachableViaLocalAreaNetwork,
    }

    public static class Application
    {
        /// <summary>
        /// Settable, so that the carrier-data branch can be taken.
        /// </summary>
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;

        /// <summary>
        /// There is no browser page to call into: the call is logged.
        /// </summary>
        public static void ExternalCall(string functionName, params object[] args)
        {
            Debug.Log("ExternalCall " + functionName);
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine("Error: " + message);
        }

        public static void LogErrorFormat(string format, params object[] args)
        {
            LogError(string.Format(format, args));
        }

        public static void LogWarningFormat(string format, params object[] args)
        {
            Console.Error.WriteLine("Warning: " + string.Format(format, args));
        }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text)
        {
            this.text = text;
        }

        public string text { get; private set; }
    }

    public static class Resources
    {
        /// <summary>
        /// The Resources folder, by default beside the program.
        /// </summary>
        public static string root { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources");

        /// <summary>
        /// The text of the file at path, with any extension, under root; null when there is none.
        /// </summary>
        public static Object Load(string path, Type systemTypeInstance)
        {
            string file = Path.Combine(root, path);
            string dir = Path.GetDirectoryName(file);
            if (!Directory.Exists(dir))
            {
                return null;
            }
            string[] found = Directory.GetFiles(dir, Path.GetFileName(file) + ".*");
            return found.Length == 0 ? null : new TextAsset(File.ReadAllText(found[0]));
        }
    }
}
