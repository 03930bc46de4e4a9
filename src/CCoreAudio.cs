/*
 * Entry point of a single-instance tool that changes Windows audio endpoint volumes through the
 * frmCoreAudio form. A named mutex stops a second copy from running at the same time. The first
 * argument selects a one-shot command (Initialize, Restore, Mute, UnMute or Volume), which is
 * passed to the form's command constructor. With no recognized argument, the form runs in its
 * long-lived mode.
 */
using System;
using CoreAudioApi;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Threading;

namespace CoreAudioSample
{
    public class CCoreAudio
    {
        static void Main(string[] args)
        {
            // Find other instances and exit if is single
            Mutex oMutex = new Mutex(false, "SingleInstanceRegisterCoreAudio");
            // WaitOne with a zero timeout returns at once. It gives true when this process now
            // owns the mutex and false when another instance holds it; in that case nothing runs,
            // and the process closes its handle and exits.
            if (oMutex.WaitOne(0,false))
            {
                // Check arguments
                String sParameter = "";
                // Only the first argument is read, and the matches below are exact and
                // case-sensitive, so "mute" falls through to the default branch.
                if ( args.Length > 0 ) sParameter = args[0];

                Application.EnableVisualStyles();
                if ( sParameter == "Initialize" )
                {
                    // An exception thrown while the command form is built or run is caught here,
                    // so the process ends without an unhandled-exception crash.
                    try
                    {
                        Application.Run(new frmCoreAudio("Initialize"));
                    }
                    catch (Exception)
                    {
                        oMutex.Close();
                        Application.Exit();
                    }
                }
                else if (sParameter == "Restore")
                {
                    try
                    {
                        Application.Run(new frmCoreAudio("Restore"));
                    }
                    catch (Exception)
                    {
                        oMutex.Close();
                        Application.Exit();
                    }
                }
                else if (sParameter == "Mute")
                {
                    try
                    {
                        Application.Run(new frmCoreAudio( "Mute" ));
                    }
                    catch (Exception)
                    {
                        oMutex.Close();
                        Application.Exit();
                    }
                }
                else if (sParameter == "UnMute")
                {
                    try
                    {
                        Application.Run(new frmCoreAudio("UnMute"));
                    }
                    catch (Exception)
                    {
                        oMutex.Close();
                        Application.Exit();
                    }
                }
                else if (sParameter == "Volume")
                {
                    try
                    {
                        Application.Run(new frmCoreAudio("Volume"));
                    }
                    catch (Exception)
                    {
                        oMutex.Close();
                        Application.Exit();
                    }
                }
                else
                {
                    // The parameterless form keeps running and keeps the other devices in step
                    // with the default one; this branch has no try/catch around it.
                    Application.Run(new frmCoreAudio());
                }
            }
            // Release single instance
            oMutex.Close();
        }

    }
}
