using System;
using System.Threading;
using dalreNor.Core;

namespace dalreNor.Plugins.Vibration
{
    public class Vibration
    {
        public Vibration()
        {
        }

        public void Vibrate(string vdata) {
            // A pattern requested while one is still running is ignored, not queued. The flag is
            // taken before the thread starts, which clears it when the pattern ends.
            lock (this) {
                if( _vibrating )
                    return;
                _vibrating = true;
            }
            _vdata = vdata.Split(' ');
            if (_vdata.Length > 0) {
                trd = new Thread(new ThreadStart(StartVibration));
                trd.Start();
            }
        }

        private void StartVibration() {
            OpenNETCF.WindowsCE.Forms.Led led = new OpenNETCF.WindowsCE.Forms.Led();
            int interval;
            foreach (string s in _vdata) {
                // Each token is a letter and milliseconds: "v200" lights for 200 ms, "p100" pauses
                // 100 ms; other letters just wait. A token with no number after its letter, such as
                // the empty one a doubled space leaves, is skipped.
                if (s.Length < 2 || !int.TryParse(s.Substring(1), out interval))
                    continue;
                if( s[0] == 'v' )
                    led.SetLedStatus(1, OpenNETCF.WindowsCE.Forms.Led.LedState.On);
                if (s[0] == 'p')
                    led.SetLedStatus(1, OpenNETCF.WindowsCE.Forms.Led.LedState.Off);
                System.Threading.Thread.Sleep(interval);
            }
            // Ensures the light ends off even when the pattern finishes on a "v" step.
            led.SetLedStatus(1, OpenNETCF.WindowsCE.Forms.Led.LedState.Off);
            lock (this) { _vibrating = false; }
        }

        private string[] _vdata;
        private Thread trd;
        private bool _vibrating = false;
    }
}
