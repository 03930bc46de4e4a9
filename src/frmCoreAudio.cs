/*
 * A hidden window keeps every active playback endpoint at the volume of the default multimedia
 * playback device, and one-shot commands save or change that device's level and mute state. The
 * parameterless constructor subscribes to the default device's volume notifications and seeds its
 * level from another active device. On each change it copies mute and level to every other device,
 * then stores the level as a percentage string in a subkey under HKEY_CURRENT_USER. The command
 * constructor applies one command to the default device, reading or writing the same registry
 * values, and then closes the form.
 */
using System;
using System.Windows.Forms;
using CoreAudioApi;
using System.Drawing;
using Microsoft.Win32;
using System.Threading;

namespace CoreAudioSample
{
    public class frmCoreAudio : Form
    {
        System.ComponentModel.IContainer components;
        System.Windows.Forms.Timer timer1;
        Label label1;
        Label label2;

        /// <summary>
        /// Default render endpoint for the multimedia role; it is the only device whose
        /// notifications are subscribed, and every other device copies from it.
        /// </summary>
        private CoreAudioApi.MMDevice device;
        /// <summary>
        /// Holds only active render endpoints in the parameterless constructor, but active
        /// endpoints of every data flow in the command constructor.
        /// </summary>
        CoreAudioApi.MMDeviceCollection m_oMMDeviceCollection;

        /// <summary>
        /// Set while the notification handler writes to the other devices, so a notification
        /// handled during that loop does not start a second pass.
        /// </summary>
        bool m_bCopying;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose(); 
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The window is placed at -10000,-10000 with a manual start position and no taskbar
        /// button, so it stays off-screen while it runs.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.SuspendLayout(); 
            // 
            // timer1
            // 
            this.timer1.Interval = 150;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(44, 42);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(33, 12);
            this.label1.TabIndex = 0;
            this.label1.Text = "label1";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(49, 85);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(33, 12);
            this.label2.TabIndex = 1;
            this.label2.Text = "label2";
            // 
            // frmCoreAudio
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(346, 126);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Location = new System.Drawing.Point(-10000, -10000);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmCoreAudio";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Core Audio Volume Tools";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        public frmCoreAudio()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            // initialize flag
            m_bCopying = false;
            
            // Get Master device and audio collection
            MMDeviceEnumerator devEnum = new MMDeviceEnumerator();
            device = devEnum.GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eMultimedia);
            m_oMMDeviceCollection = devEnum.EnumerateAudioEndPoints(EDataFlow.eRender, EDeviceState.DEVICE_STATE_ACTIVE);

            // Listen for volume changes on the master device
            device.AudioEndpointVolume.OnVolumeNotification +=
                new AudioEndpointVolumeNotificationDelegate(AudioEndpointVolume_OnVolumeNotification);

            // Set the master device volume from the first other active device
            for (int i = 0; i < m_oMMDeviceCollection.Count; i++)
            {
                // Only the first active device whose ID differs from the default is used; if there
                // is no such device, the default keeps its own level.
                if (m_oMMDeviceCollection[i].ID != device.ID)
                {
                    device.AudioEndpointVolume.MasterVolumeLevelScalar = m_oMMDeviceCollection[i].AudioEndpointVolume.MasterVolumeLevelScalar;
                    break;
                }
            }
            // Save changes
            SaveAudioCurrentVolume();

            // Enable timer.  Used between changes to hide the form
            timer1.Enabled = true;
        }

        public frmCoreAudio(string sCommand)
        {
            // Get Master device and audio collection
            MMDeviceEnumerator oDevEnum = new MMDeviceEnumerator();
            // eAll also includes capture endpoints, but only the entry whose ID equals the default
            // render device is acted on, and nothing changes if none matches.
            m_oMMDeviceCollection = oDevEnum.EnumerateAudioEndPoints(EDataFlow.eAll, EDeviceState.DEVICE_STATE_ACTIVE);
            device = oDevEnum.GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eMultimedia);

            // Executing command
            for (int i = 0; i < m_oMMDeviceCollection.Count; i++)
            {
                if (m_oMMDeviceCollection[i].ID == device.ID)
                {
                    if (sCommand == "Initialize")
                    {
                        // Initialize app
                        RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Quasavia");

                        // The level is stored as a truncated whole percentage: a scalar of 0.657
                        // becomes 65.7, then 65, and is saved as "65".
                        Int32 iValue = (Int32)(m_oMMDeviceCollection[i].AudioEndpointVolume.MasterVolumeLevelScalar * 100);
                        string sValue = iValue.ToString();
                        key.SetValue("AudioCurrentVolume", sValue);
                        
                        // Mute is stored as the string "true" or "false", which Restore later
                        // compares against exactly.
                        if (m_oMMDeviceCollection[i].AudioEndpointVolume.Mute)
                        {
                            key.SetValue("AudioCurrentMute", "true");
                        }
                        else
                        {
                            key.SetValue("AudioCurrentMute", "false");
                        }
                        key.Close();
                    }
                    else if (sCommand == "Volume")
                    {
                        // Set audio volume to 80%
                        m_oMMDeviceCollection[i].AudioEndpointVolume.MasterVolumeLevelScalar = 0.8f;
                    }
                    else if (sCommand == "Mute")
                    {
                        // Mute audio adapter
                        m_oMMDeviceCollection[i].AudioEndpointVolume.Mute = true;
                    }
                    else if (sCommand == "UnMute")
                    {
                        // Set previous volume and remove mute before
                        RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Quasavia", true);

                        string sValue = key.GetValue("AudioCurrentVolume").ToString();
                        // A saved "65" parses to 65 and is applied as 0.65f; Int32.Parse throws on
                        // a non-numeric value, and Main catches that exception.
                        Int32 iValue = Int32.Parse(sValue);

                        sValue = key.GetValue("AudioCurrentMute").ToString();
                        key.Close();

                        // Unmute first
                        m_oMMDeviceCollection[i].AudioEndpointVolume.Mute = false;

                        // Set previous volume
                        m_oMMDeviceCollection[i].AudioEndpointVolume.MasterVolumeLevelScalar = iValue / 100f;
                    }
                    else if (sCommand == "Restore" )
                    {
                        // Set previous settings shut down
                        RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Quasavia", true);

                        String sValue = key.GetValue("AudioCurrentVolume").ToString();
                        Int32 iValue = Int32.Parse(sValue);

                        // Set previous volume
                        m_oMMDeviceCollection[i].AudioEndpointVolume.MasterVolumeLevelScalar = iValue / 100f;

                        // Set previous mute
                        sValue = key.GetValue("AudioCurrentMute").ToString();
                        key.Close();
                        // Any stored value other than exactly "true" leaves the device unmuted.
                        if (sValue == "true")
                        {
                            m_oMMDeviceCollection[i].AudioEndpointVolume.Mute = true;
                        }
                        else
                        {
                            m_oMMDeviceCollection[i].AudioEndpointVolume.Mute = false;
                        }

                    }
                    break;
                }
            }
            // All the command's work happens in the constructor, and the form is closed before
            // Main passes it to Application.Run.
            Close();
        }
        private void HideMe()
        {
            this.Left = -10000;
            this.Hide();
        }
        private void AudioEndpointVolume_OnVolumeNotification(AudioVolumeNotificationData data)
        {
            // The volume callback can arrive on a thread other than the one that owns the form;
            // Invoke reruns this handler on the form's thread and blocks until it finishes.
            if (this.InvokeRequired)
            {
                Invoke(new AudioEndpointVolumeNotificationDelegate
                                        (AudioEndpointVolume_OnVolumeNotification),
                                        new object[] { data });
                return;
            }

            if (m_bCopying == false)
            {
                m_bCopying = true;

                // Set same value of all other active devices as master device
                for (int i = 0; i < m_oMMDeviceCollection.Count; i++)
                {
                    if (m_oMMDeviceCollection[i].ID != device.ID)
                    {
                        // Mute is copied before the level, and the default device itself is
                        // skipped by comparing IDs.
                        m_oMMDeviceCollection[i].AudioEndpointVolume.Mute = device.AudioEndpointVolume.Mute;
                        m_oMMDeviceCollection[i].AudioEndpointVolume.MasterVolumeLevelScalar = device.AudioEndpointVolume.MasterVolumeLevelScalar;
                    }
                }
                // After the copy, the default device's level is saved; a change to mute alone is
                // not written to the registry.
                m_bCopying = false;
                // Save changes
                SaveAudioCurrentVolume();
            }
        }

        /// <summary>
        /// Writes the default device's level as a truncated percentage string of the registry kind
        /// String, and never records the mute flag. CreateSubKey opens the subkey, or creates it if
        /// it is absent.
        /// </summary>
        private void SaveAudioCurrentVolume()
        {
            String sValue;

            // While muted, the level saved before the mute is kept, so a later Restore or UnMute
            // brings it back.
            if ( device.AudioEndpointVolume.Mute ) 
            {
                return;
            }
            else
            {
                //Set new volume setting
                Int32 iValue = (Int32)( device.AudioEndpointVolume.MasterVolumeLevelScalar * 100 );
                sValue = iValue.ToString();
            }

            RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Quasavia");
            key.SetValue("AudioCurrentVolume", sValue, RegistryValueKind.String);
            key.Close();

        }

        private void tbMaster_Scroll(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Fires once, 150 ms after the parameterless constructor enables the timer, then hides the
        /// window and turns the timer off.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            this.HideMe();
            timer1.Enabled = false;
        }
    }
}
