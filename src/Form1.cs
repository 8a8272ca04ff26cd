/*
 * Lists video devices through the CysUvcLib calls, opens the one chosen in the drop-down, shows
 * its preview frames and saves snapshots, stills and recordings beside the executable. Every
 * handler shares the device handle in cam, which is set when the selection changes. The Open/Close
 * and Record/Stop button captions double as the open and recording state. Two callbacks are
 * registered on open: preview frames become bitmaps in ToBitmap and reach the UI thread through
 * BeginInvoke, while stills are written to disk directly. A one-second timer refreshes the stream
 * status and frame rate while the camera is open.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using static CallBackMode.CysUvcLib;

[assembly: InternalsVisibleTo("CallBackMode.Tests")]

namespace CallBackMode
{
    public class Form1 : Form
    {
        internal ComboBox cameraBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
        internal PictureBox picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
        internal ToolStripStatusLabel statusLabel = new ToolStripStatusLabel { Spring = true }, videoLabel = new ToolStripStatusLabel();
        internal Button openButton, recordButton;
        /// <summary>
        /// Device handle for the selected camera; IntPtr.Zero means none, which OpenClick checks.
        /// It stays set after Close, so the same camera can be reopened.
        /// </summary>
        internal IntPtr cam;
        private Timer timer = new Timer { Interval = 1000 };
        private string recordPath;
        // Held in fields for as long as the device can call them.
        private CallbackDelegateStreamingCB streamingCB;
        private CallbackDelegateStillCB stillCB;

        public Form1()
        {
            Text = "CallBackMode";
            ClientSize = new Size(900, 640);
            StatusStrip status = new StatusStrip();
            status.Items.AddRange(new ToolStripItem[] { statusLabel, videoLabel });
            FlowLayoutPanel tools = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            Controls.AddRange(new Control[] { picture, tools, status });
            cameraBox.SelectedIndexChanged += CameraChanged;
            openButton = NewButton("Open", OpenClick);
            recordButton = NewButton("Record", RecordClick);
            tools.Controls.AddRange(new Control[] { cameraBox, openButton, NewButton("Snapshot", SnapshotClick), NewButton("Still", StillClick), recordButton });
            timer.Tick += ShowVideoStatus;
        }

        private static Button NewButton(string text, EventHandler click)
        {
            Button button = new Button { Text = text, AutoSize = true };
            button.Click += click;
            return button;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            StringBuilder name = new StringBuilder(256);
            // Indices run in the library's order and the loop stops at the first name that can't
            // be read, so item i in cameraBox always matches device index i, which CameraChanged
            // relies on.
            for (int i = 0, count = EnumVideoDevices(); i < count && GetFriendlyName(GetDeviceFromIndex(i), name); i++)
            {
                cameraBox.Items.Add(name.ToString());
            }
            statusLabel.Text = cameraBox.Items.Count > 0 ? "Select a camera" : "No camera found";
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The Open button caption is the only record that the camera is open; closing here
            // stops streaming before the form goes away.
            if (openButton.Text == "Close")
                CloseCamera();
            base.OnFormClosing(e);
        }

        private void CameraChanged(object sender, EventArgs e)
        {
            StringBuilder name = new StringBuilder(256);
            // With no selection SelectedIndex is -1; the tests expect cam to be IntPtr.Zero then,
            // which OpenClick reports as no camera selected.
            cam = GetDeviceFromIndex(cameraBox.SelectedIndex);
            GetDisplayName(cam, name);
            statusLabel.Text = name.ToString();
        }

        private void OpenClick(object sender, EventArgs e)
        {
            if (cam == IntPtr.Zero)
            {
                statusLabel.Text = "No camera selected";
                return;
            }
            if (openButton.Text == "Close")
            {
                CloseCamera();
                return;
            }
            // Opening and starting are each skipped when the device already reports that state, so
            // a second Open doesn't reopen it.
            if (GetOpenStatus(cam) != (int)OpenStatus.Opened)
                OpenDevice(cam);
            // Callbacks are registered before ConfigDevice and StartStreaming so the first frames
            // already have a handler; assigning inside the call keeps the field and the registered
            // delegate the same instance.
            RegisterStreamingCallback(cam, streamingCB = OnStreamingFrame);
            RegisterStillCallback(cam, stillCB = OnStillFrame);
            ConfigDevice(cam);
            if (GetVideoStatus(cam) != (int)VideoStatus.Streaming)
                StartStreaming(cam);
            openButton.Text = "Close";
            cameraBox.Enabled = false;
            timer.Start();
            // Refreshes the label at once instead of waiting up to a second for the first tick.
            ShowVideoStatus(null, null);
        }

        private void CloseCamera()
        {
            // The timer stops first so no tick reads the status after the device is closed; the
            // last call shows the stopped state.
            timer.Stop();
            StopStreaming(cam);
            CloseDevice(cam);
            openButton.Text = "Open";
            recordButton.Text = "Record";
            cameraBox.Enabled = true;
            ShowVideoStatus(null, null);
        }

        private void ShowVideoStatus(object sender, EventArgs e)
        {
            // The enum cast prints the status by name, and "0.0" rounds the rate to one decimal,
            // e.g. 29.97 becomes "30.0 fps".
            videoLabel.Text = (VideoStatus)GetVideoStatus(cam) + ", " + CaculateFrameRate(cam, true, timer.Interval).ToString("0.0") + " fps";
        }

        // A frame is 24-bit BGR, top row first, at the pin's current size, with no padding.
        private Bitmap ToBitmap(IntPtr frame, Guid pin)
        {
            Guid format = Guid.Empty;
            int width = 0, height = 0;
            // Width and height come from the pin's current media type, not from the buffer size
            // the callback passes, so preview and still frames each use their own pin's size.
            GetCurrentMediaType(cam, pin, ref format, ref width, ref height);
            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            // GDI+ pads each bitmap row to a multiple of 4 bytes while the source rows are packed,
            // so rows are copied one at a time: width 641 gives 1923 source bytes but a 1924-byte
            // Stride; at 640 both are 1920.
            byte[] row = new byte[width * 3];
            for (int y = 0; y < height; y++)
            {
                Marshal.Copy(frame + y * row.Length, row, 0, row.Length);
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
            bitmap.UnlockBits(data);
            return bitmap;
        }

        private void OnStreamingFrame(IntPtr pCam, IntPtr pBuffer, int lBufferSize)
        {
            // Frames from any device other than the selected one are dropped.
            if (!IsSameDevie(pCam, cam))
                return;
            Bitmap bitmap = ToBitmap(pBuffer, Pin_Preview);
            // The bitmap is built on the calling thread and only the swap is posted to the UI
            // thread; the old image is disposed after the PictureBox holds the new one, so it
            // never paints a disposed bitmap.
            BeginInvoke((Action)delegate
            {
                Image old = picture.Image;
                picture.Image = bitmap;
                old?.Dispose();
            });
        }

        private static string NewPath(string name, string extension)
        {
            // The timestamp goes down to milliseconds, so saves in different milliseconds get
            // different names; every file lands in the executable's folder.
            return Path.Combine(Application.StartupPath, name + DateTime.Now.ToString("_yyyyMMdd_HHmmss_fff") + extension);
        }

        private static string Save(Bitmap bitmap, string name)
        {
            string path = NewPath(name, ".bmp");
            bitmap.Save(path, ImageFormat.Bmp);
            // Save takes ownership of the bitmap and disposes it after writing.
            bitmap.Dispose();
            return path;
        }

        private void SnapshotClick(object sender, EventArgs e)
        {
            int size = 0;
            // The size is asked for first so the buffer fits; a size of 0 short-circuits the
            // condition below before any grab.
            GrabberStreamingFrameSize(cam, ref size);
            byte[] frame = new byte[size];
            // Pinning keeps the array at one address while the native grab fills it and ToBitmap
            // reads it through a raw pointer; the handle is freed once the bitmap is saved.
            GCHandle pinned = GCHandle.Alloc(frame, GCHandleType.Pinned);
            statusLabel.Text = size > 0 && GrabberStreamingFrame(cam, frame)
                ? "Snapshot saved to " + Save(ToBitmap(pinned.AddrOfPinnedObject(), Pin_Preview), "snapshot") : "Snapshot: not streaming";
            pinned.Free();
        }

        private void StillClick(object sender, EventArgs e)
        {
            // A true result only means the trigger was taken; the file is written later in
            // OnStillFrame.
            statusLabel.Text = TrigStill(cam) ? "Still triggered" : "Still: not streaming";
        }

        private void OnStillFrame(IntPtr pCam, IntPtr pBuffer, int lBufferSize, bool isSoftwareTrig)
        {
            // The still is saved on the calling thread; only the status text goes through
            // BeginInvoke.
            string path = Save(ToBitmap(pBuffer, Pin_Still), "still");
            BeginInvoke((Action)delegate
            {
                statusLabel.Text = "Still saved to " + path + (isSoftwareTrig ? " (software trigger)" : " (hardware trigger)");
            });
        }

        /// <summary>
        /// The path is stored before StartRecording runs so that Stop reports the same file later.
        /// </summary>
        private void RecordClick(object sender, EventArgs e)
        {
            if (recordButton.Text == "Stop")
            {
                StopRecording(cam);
                recordButton.Text = "Record";
                statusLabel.Text = "Recorded to " + recordPath;
            }
            else if (StartRecording(cam, recordPath = NewPath("record", ".avi")))
            {
                recordButton.Text = "Stop";
                statusLabel.Text = "Recording to " + recordPath;
            }
            else
                statusLabel.Text = "Record: not streaming";
        }
    }
}
