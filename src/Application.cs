/*
 * Starts the toolkit before the web application begins, and exposes four settings read from the
 * web configuration's appSettings. The assembly attribute makes ASP.NET call Start before the
 * application starts, and Start registers the toolkit's HTTP module. Each setting is loaded on
 * first access under its own lock with a second null check, then cached in a static field for the
 * life of the process, so later configuration edits are not seen until a restart. A missing key,
 * an empty value, or a read or parse failure all fall back to a built-in default, so the getters
 * return a value rather than throw.
 */
using System;
using System.Web;
using System.Web.Configuration;

[assembly: PreApplicationStartMethod (typeof (ToolkitModule.Application), "Start")]

namespace ToolkitModule
{
    /// <summary>
    /// Static toolkit module collection.
    /// </summary>
    public static class Application
    {
        #region Private Data

        /// <summary>
        /// Set before registration is attempted, so a second call returns at once even if the first
        /// registration failed.
        /// </summary>
        static bool          Started = false;
        /// <summary>
        /// Each nullable field below is a cached setting, and null means not loaded yet; each has
        /// its own lock object, so loading one setting never waits on another.
        /// </summary>
        static string        compressExtensions = null;
        static readonly
        object               compressExtensionsLock = new object ();
        static int?          transmitPacketSize = null;
        static readonly
        object               transmitPacketSizeLock = new object ();
        static bool?         secureConnectionRequired = null;
        static readonly
        object               secureConnectionLock = new object ();
        static int?          secureConnectionRedirectPort = null;
        static readonly
        object               secureConnectionRedirectLock = new object ();

        #endregion
        #region Class Methods

        /// <summary>
        /// Starts up the toolkit.
        /// </summary>
        public static void Start ()
        {
            if (Started)
                return;

            Started = true;

            try
            {
                // ToolkitModuleModule is registered for the application's instances; a failure is
                // only written to the console and swallowed, so the application still starts,
                // without the module.
                HttpApplication.RegisterModule (typeof (ToolkitModuleModule));
            }
            catch (Exception ex)
            {
                Console.WriteLine ($"===> Http Toolkit Module Error: {ex.Message}");
            }
        }

        #endregion
        #region Configuration Properties
        
        public static string CompressExtensions
        {
            get
            {
                // Comma-and-space separated list used when the key is missing, empty or
                // unreadable.
                var defaultExtensions = "" +
                    ".bc, "   + ".fx, "    + ".js, "  + ".jsx, "  + ".htm, " + 
                    ".css, "  + ".wav, "   + ".exr, " + ".hdr, "  + ".bin, " + 
                    ".mem, "  + ".glb, "   + ".gltf, "+ ".glsl, " + ".wasm, "+ 
                    ".data, " + ".html, "  + ".json, "+ ".babylon";

                if (compressExtensions == null)
                {
                    lock (compressExtensionsLock)
                    {
                        // Checked again inside the lock because another thread may have loaded the
                        // value while this one waited.
                        if (compressExtensions == null)
                        {
                            try
                            {
                                // A missing key leaves the field null here; the check after the
                                // lock then supplies the default.
                                if (WebConfigurationManager.AppSettings["CompressExtensions"] != null)
                                {
                                    var value = WebConfigurationManager.AppSettings["CompressExtensions"];
                                    compressExtensions = !String.IsNullOrEmpty (value) ? value : 
                                        defaultExtensions;
                                }
                            }
                            catch
                            {
                                compressExtensions = defaultExtensions;
                            }
                        }
                    }
                }

                // Also covers the missing-key case by assigning the default outside the lock;
                // every thread that reaches this writes the same string.
                if (String.IsNullOrEmpty (compressExtensions))
                    compressExtensions = defaultExtensions;

                return compressExtensions;
            }
        }

        public static int TransmitPacketSize
        {
            get
            {
                // Used for a missing or empty key or when int.Parse fails: for example "64k"
                // throws FormatException and yields 32768, while "65536" is cached as 65536.
                var defaultValue = 32768;

                if (transmitPacketSize == null)
                {
                    lock (transmitPacketSizeLock)
                    {
                        if (transmitPacketSize == null)
                        {
                            try
                            {
                                if (WebConfigurationManager.AppSettings["TransmitPacketSize"] != null)
                                {
                                    var value = WebConfigurationManager.AppSettings["TransmitPacketSize"];
                                    transmitPacketSize = !String.IsNullOrEmpty (value) ? int.Parse(value) : 
                                        defaultValue;
                                }
                            }
                            catch
                            {
                                transmitPacketSize = defaultValue;
                            }
                        }
                    }
                }

                // A missing key leaves the field null after the locked block, so the default is
                // set here and the cast below cannot fail.
                if (transmitPacketSize == null)
                    transmitPacketSize = defaultValue;

                return (int)transmitPacketSize;
            }
        }

        public static bool SecureConnectionRequired
        {
            get
            {
                if (secureConnectionRequired == null)
                {
                    lock (secureConnectionLock)
                    {
                        if (secureConnectionRequired == null)
                        {
                            try
                            {
                                if (WebConfigurationManager.AppSettings["SecureConnectionRequired"] != null)
                                {
                                    var value = WebConfigurationManager.AppSettings["SecureConnectionRequired"];
                                    // Only a case-insensitive "true" enables it: "True" gives
                                    // true, while "yes", "1" or an empty value give false.
                                    secureConnectionRequired = !String.IsNullOrEmpty (value) ? 
                                        value.Equals ("true", StringComparison.OrdinalIgnoreCase) : false;
                                }
                            }
                            catch
                            {
                                secureConnectionRequired = false;
                            }
                        }
                    }
                }

                if (secureConnectionRequired == null)
                    secureConnectionRequired = false;

                return (bool)secureConnectionRequired;
            }
        }

        public static int SecureConnectionRedirectPort
        {
            get
            {
                // 443 is the standard HTTPS port; it is used for a missing or empty key or a value
                // int.Parse rejects.
                var defaultValue = 443;
                
                if (secureConnectionRedirectPort == null)
                {
                    lock (secureConnectionRedirectLock)
                    {
                        if (secureConnectionRedirectPort == null)
                        {
                            try
                            {
                                if (WebConfigurationManager.AppSettings["SecureConnectionRedirectPort"] != null)
                                {
                                    var value = WebConfigurationManager.AppSettings["SecureConnectionRedirectPort"];
                                    secureConnectionRedirectPort = !String.IsNullOrEmpty (value) ? int.Parse(value) : 
                                        defaultValue;
                                }
                            }
                            catch
                            {
                                secureConnectionRedirectPort = defaultValue;
                            }
                        }
                    }
                }

                if (secureConnectionRedirectPort == null)
                    secureConnectionRedirectPort = defaultValue;

                return (int)secureConnectionRedirectPort;
            }
        }

        #endregion
    }
}
