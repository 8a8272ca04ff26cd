/*
 * Drives Form1 through its own controls on the test thread, pumping window messages with
 * Application.DoEvents until an expected state appears. xUnit builds a fresh class instance, and
 * so a fresh form, for each test. Show turns on the licence switch and initialises the library,
 * and Dispose closes the form before releasing the library and clearing the switch. Tests run one
 * at a time because each sets and clears the same switch and library state. Saved files are found
 * by reading their path back out of the status label.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CallBackMode.Tests
{
    public class Form1Tests : IDisposable
    {
        [DllImport("cysuvclib.dll")]
        private static extern void CysStubLicense(int allow);

        private Form1 form = new Form1();
        private string shown;

        // Behind the licence check: only a test's own call lets the stand-in pass.
        private void Show(bool open)
        {
            CysStubLicense(1);
            // The library is initialised before form.Show because OnLoad, which fills the camera
            // list, runs during Show; selecting index 0 then fires CameraChanged to set cam.
            CysUvcLib.LibInit(0);
            form.Show();
            form.cameraBox.SelectedIndex = 0;
            // Opening waits for the first preview frame to reach the picture box.
            if (open)
                Run("Open", () => form.picture.Image != null);
        }

        public void Dispose()
        {
            // Closing first lets OnFormClosing shut an open camera while the library is still
            // loaded.
            form.Close();
            CysUvcLib.LibRelease();
            CysStubLicense(0);
        }

        // Clicks the button, if any, then runs the window until done, for at most five seconds.
        private void Run(string click, Func<bool> done)
        {
            // Buttons are found by caption among openButton's siblings, so "Stop" and "Close" find
            // the renamed buttons; a null caption matches none and only pumps messages.
            form.openButton.Parent.Controls.OfType<Button>().SingleOrDefault(b => b.Text == click)?.PerformClick();
            for (DateTime end = DateTime.Now.AddSeconds(5); !done() && DateTime.Now < end; Thread.Sleep(10))
            {
                Application.DoEvents();
            }
            // Fails the test if five seconds pass without done becoming true.
            Assert.True(done());
        }

        private void Wait(int milliseconds)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            Run(null, () => DateTime.Now > end);
        }

        private string StatusPath()
        {
            // Index 1 is the path: "Still saved to X (software trigger)" splits into "Still
            // saved", "X" and "software trigger)", and "Snapshot saved to X" into two parts.
            return form.statusLabel.Text.Split(new[] { " to ", " (" }, StringSplitOptions.None)[1];
        }

        [Fact]
        public void StartReadsTheSerialAndListsNoCameraWhileItIsRefused()
        {
            string sn = Path.Combine(Application.StartupPath, "..", "..", "sn.ini");
            Action main = () => typeof(Form1).Assembly.EntryPoint.Invoke(null, null);
            // A non-numeric value comes first; MethodInfo.Invoke wraps the entry point's
            // exception, so the inner exception must be a FormatException.
            File.WriteAllText(sn, "[SN]\r\n sn = abc\r\n");
            Assert.IsType<FormatException>(Assert.ThrowsAny<Exception>(main).InnerException);
            File.WriteAllText(sn, "[sn]\nsn=7\n");
            // The idle handler runs once the message loop starts, records the list count and
            // status, and closes the window so main returns. No CysStubLicense(1) call precedes
            // this, and the test expects an empty list.
            Application.Idle += OnIdle;
            main();
            Assert.Equal("0 No camera found", shown);
        }

        private void OnIdle(object sender, EventArgs e)
        {
            // Unsubscribing first keeps the handler to a single run.
            Application.Idle -= OnIdle;
            Form1 window = (Form1)Application.OpenForms[0];
            shown = window.cameraBox.Items.Count + " " + window.statusLabel.Text;
            window.Close();
        }

        [Fact]
        public void CameraListShowsBothCamerasAndTheSelectedDisplayName()
        {
            Show(false);
            Assert.Equal(new[] { "Simulated Camera 1", "Simulated Camera 2" }, form.cameraBox.Items.Cast<string>());
            form.cameraBox.SelectedIndex = 1;
            Assert.Equal(@"\\?\usb#simulated_camera_2", form.statusLabel.Text);
        }

        [Fact]
        public void OpenStreamsFramesWithAFrameRateAndCloseStopsThem()
        {
            Show(false);
            // Clearing the selection must leave Open reporting no camera.
            form.cameraBox.SelectedIndex = -1;
            Run("Open", () => form.statusLabel.Text == "No camera selected");
            form.cameraBox.SelectedIndex = 0;
            Run("Open", () => form.picture.Image?.Width == 640 && form.videoLabel.Text.StartsWith("Streaming, ")
                                && !form.videoLabel.Text.EndsWith(" 0.0 fps"));
            Run("Close", () => form.videoLabel.Text == "Stoped, 0.0 fps");
            // The first wait lets frames already posted with BeginInvoke land; after it the image
            // must stay the same for 300 ms.
            Wait(100);
            Image last = form.picture.Image;
            Wait(300);
            Assert.Same(last, form.picture.Image);
        }

        [Fact]
        public void SnapshotAndStillSaveBitmapsOfTheirPinSizes()
        {
            Show(true);
            Run("Snapshot", () => true);
            Bitmap snapshot = new Bitmap(StatusPath());
            Assert.Equal(new Size(640, 480), snapshot.Size);
            // Expects 127, from 320*255/640, in the green byte at column 320, so ToBitmap must put
            // each pixel at its own column.
            Assert.Equal(320 * 255 / 640, snapshot.GetPixel(320, 10).G);
            Run("Still", () => form.statusLabel.Text.EndsWith(" (software trigger)"));
            // The still is 1280x720 against the 640x480 preview, so each frame is sized by its own
            // pin.
            Assert.Equal(new Size(1280, 720), Image.FromFile(StatusPath()).Size);
            Run("Close", () => true);
            // After Close the grab fails and the snapshot reports not streaming.
            Run("Snapshot", () => form.statusLabel.Text == "Snapshot: not streaming");
        }

        [Fact]
        public void RecordingGrowsTheFileUntilStop()
        {
            Show(true);
            // Waits until the file is larger than three raw 640x480 frames of 921,600 bytes each.
            Run("Record", () => new FileInfo(StatusPath()).Length > 3 * 640 * 480 * 3);
            FileInfo file = new FileInfo(StatusPath());
            Run("Stop", () => true);
            long length = file.Length;
            Wait(300);
            // FileInfo caches its length, so Refresh is needed to see any growth after Stop.
            file.Refresh();
            Assert.Equal(length, file.Length);
            // The length must be a whole number of raw frames.
            Assert.Equal(0, length % (640 * 480 * 3));
        }
    }
}
