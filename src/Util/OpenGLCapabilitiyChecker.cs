using OpenTK;
using OpenTK.Graphics.OpenGL;
using System;
using System.Linq;

namespace MeldeRix.Util
{
    /// <summary>
    /// Queries the OpenGL version once and caches what it supports. CustomVersion replaces the
    /// queried version.
    /// </summary>
    public static class OpenGLCapabilitiyChecker
    {
        static bool canUseVBOs;
        static bool canUseDisplayLists;
        static bool capabilitiesChecked;
        static readonly object syncObject = new object();
        static DedicatedThreadJob<string> glVersion;
        static string customVersion;

        /// <summary>
        /// CustomVersion to overrite the versionnumber determined by the current OpenGL context.
        /// </summary>
        public static string CustomVersion
        {
            get => customVersion;
            set
            {
                if (value != customVersion)
                {
                    customVersion = value;
                    // Clearing the flag makes the next capability read check the new version
                    // again.
                    capabilitiesChecked = false ;
                }
            }

        }

        /// <summary>
        /// The OpenGL version string of the current OpenGL context.
        /// </summary>
        public static string DectectedGLVersion
        {
            get
            {
                // This throws if PreloadCapabilities has not started the job yet.
                return glVersion.Get();
            }
        }

        /// <summary>
        /// Gets the OpenGL major and minor version as one string.
        /// </summary>
        /// <example> "2.0"</example>
        public static string Version { get; private set; }
        /// <summary>
        /// Checks weter the current OpenGL context supports Vertex Buffer Objects, i.e. is above version 1.5.
        /// </summary>
        public static bool CanUseVBOs
        {
            get
            {
                if (!capabilitiesChecked)
                    CheckCapabilities();
                return canUseVBOs;
            }
        }

        /// <summary>
        /// Checks weter the current OpenGL context supports Display Lists.
        /// All OpenGL v1.4 and OpenGL ES 2.0 devices must support Display Lists.
        /// >v1.4 has to allow Display Lists as core feature.
        /// >v2.0 has no support for Display Lists as Display Lists are marked deprecated.
        /// </summary>
        public static bool CanUseDisplayLists
        {
            get
            {
                if (!capabilitiesChecked)
                    CheckCapabilities();
                return canUseDisplayLists;
            }
        }

        /// <summary>
        /// Preload the version of the OpenGL Context.
        /// This is a heavy operation - preferably do not call this on the UI thread.
        /// </summary>
        public static void PreloadCapabilities()
        {
            // With a custom version set, no GL context is created at all.
            if (string.IsNullOrEmpty(customVersion))
            {
                lock (syncObject)
                {
                    // The lock and null check ensure the query job is started at most once.
                    if (glVersion == null)
                    {
                        glVersion = DedicatedThreadJob<string>.StartNew(() =>
                        {
                            // A throwaway GLControl provides a current context on the job's own
                            // thread, because GL.GetString needs one.
                            using(var temp = new GLControl())
                            {
                                temp.MakeCurrent();
                                return GL.GetString(StringName.Version);
                            }
                        });
                    }
                }
            }
        }


        static void CheckCapabilities()
        {
            PreloadCapabilities();

            if (string.IsNullOrEmpty(customVersion))
            {
                // This blocks until the dedicated thread has returned the version string.
                Version = glVersion.Get();
            }
            else
            {
                Version = customVersion;
            }

            if (!string.IsNullOrEmpty(Version))
            {
                canUseVBOs = IsAbove(Version, "1.5");

                // Display lists are reported as usable for every version.
                canUseDisplayLists = true;

                // If the version is empty, the flag stays false and the next read tries again.
                capabilitiesChecked = true;
            }
        }


        /// <summary>
        /// Compares dot-separated parts numerically from left to right, and an equal version counts
        /// as above. For example, "1.5" vs "1.5" gives true, "1.4" gives false, and "2.0" gives
        /// true.
        /// </summary>
        static bool IsAbove(string currentVersion, string versionRequired)
        {
            string[] numbers = currentVersion.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
            string[] requiredNumbers = versionRequired.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < Math.Min(numbers.Length, requiredNumbers.Length); ++i)
            {
                int num = int.Parse(numbers[i]);
                int reqNum = int.Parse(requiredNumbers[i]);
                if (num < reqNum)
                    return false;
                if (num > reqNum)
                    return true;
            }
            // When all shared parts are equal, the longer or equal-length version wins. "1" vs
            // "1.5" gives false.
            return numbers.Length >= requiredNumbers.Length;
        }
    }
}
