/*
 * Polls the running process list every 1.5 seconds for names on a fixed recorder list. It raises
 * Changed with a readable app name, or with null when none is found. Changed fires only when that
 * result differs from the previous one, so subscribers see transitions rather than every tick.
 * Start must be called to begin polling, and the first check runs at once.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace Calletor
{
    // Watches for known capture/recording apps so the course can react (mute +
    // cover) when the display-affinity flag is ignored.
    internal sealed class RecorderGuard
    {
        public event Action<string> Changed; // null = nothing detected

        private static readonly string[] Recorders =
        {
            "obs64", "obs32", "obs",
            "screenrec", "screenrecorder",
            "bdcam", "bandicam",
            "camtasiastudio", "camrecorder", "camtasiarecorder", "recorder",
            "sharex", "ocam",
            "audacity",
            "loom",
            "fraps",
            "action_x64", "action",
            "xsplit.core", "xsplitbroadcaster", "xsplit",
            "streamlabs obs", "streamlabs desktop",
            "apowerrec", "apowersoft screen recorder", "apowerrecorder",
            "flashbackrecorder", "fbrecorder", "debut",
            "movavi.screen.recorder", "screenrecorder.movavi",
            "icecreamscreenrecorder",
            "screenpresso", "snagit32", "snagitcapture",
            "voicerecorder", "soundrec",
            "nvcontainer_record" // NVIDIA ShadowPlay
        };

        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1500 };
        /// <summary>
        /// Last value sent through Changed. It starts null, so no event fires while nothing has
        /// been detected.
        /// </summary>
        private string current;

        public RecorderGuard()
        {
            timer.Tick += (_, __) => Check();
        }

        public void Start()
        {
            Check();
            timer.Start();
        }

        private void Check()
        {
            string found = null;
            try
            {
                // Each Process is disposed in finally even when reading its name throws. Names are
                // lower-cased and must match a list entry exactly, and the first match in
                // enumeration order wins.
                foreach (var p in Process.GetProcesses())
                {
                    string name;
                    try { name = p.ProcessName.ToLowerInvariant(); }
                    catch { continue; } // some processes deny access: skip them
                    finally { p.Dispose(); }

                    foreach (var r in Recorders)
                        if (name == r) { found = Pretty(r); break; }
                    if (found != null) break;
                }
            }
            catch { }

            // Strings compare by value here: if OBS stays open, each tick yields "OBS Studio" but
            // only one event fires.
            if (found != current)
            {
                current = found;
                Changed?.Invoke(found);
            }
        }

        /// <summary>
        /// Maps a list entry to the name shown on the cover. For example, "camrecorder" falls to
        /// the "cam" prefix rule and shows Camtasia, while "fraps" shows "a recording app".
        /// </summary>
        private static string Pretty(string p) => p switch
        {
            "obs64" or "obs32" or "obs" => "OBS Studio",
            "screenrec" or "screenrecorder" => "ScreenRec",
            "bdcam" or "bandicam" => "Bandicam",
            "sharex" => "ShareX",
            "audacity" => "Audacity",
            "loom" => "Loom",
            "ocam" => "oCam",
            "voicerecorder" or "soundrec" => "Sound Recorder",
            _ when p.StartsWith("cam") || p == "recorder" => "Camtasia",
            _ when p.StartsWith("xsplit") => "XSplit",
            _ when p.StartsWith("streamlabs") => "Streamlabs",
            _ => "a recording app"
        };
    }
}
