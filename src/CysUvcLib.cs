/*
 * Declares P/Invoke entry points into the native cysuvclib.dll for UVC camera control, plus enums
 * and GUID constants that give meaning to their int and Guid arguments. A device is addressed by
 * the IntPtr returned from GetDeviceFromIndex, and every per-device import takes that handle as
 * its first argument. Every import uses CharSet.Unicode, so string and StringBuilder arguments
 * cross the boundary as UTF-16 text.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace CallBackMode
{
    class CysUvcLib
    {
        /// <summary>
        /// Under default marshaling, each bool here crosses as a 4-byte Win32 BOOL, where any
        /// nonzero value reads as true.
        /// </summary>
        [DllImport("cysuvclib.dll", EntryPoint = "CysLibInit", CharSet = CharSet.Unicode)]
        public static extern bool LibInit(uint sn);
        [DllImport("cysuvclib.dll", EntryPoint = "CysLibRelease", CharSet = CharSet.Unicode)]
        public static extern void LibRelease();
        [DllImport("cysuvclib.dll", EntryPoint = "CysEnumVideoDevices", CharSet = CharSet.Unicode)]
        public static extern int EnumVideoDevices();
        /// <summary>
        /// The returned IntPtr is an opaque native handle. Managed code here never dereferences it
        /// and only hands it back to the other imports.
        /// </summary>
        [DllImport("cysuvclib.dll", EntryPoint = "CysGetDeviceFromIndex", CharSet = CharSet.Unicode)]
        public static extern System.IntPtr GetDeviceFromIndex(int index);
        /// <summary>
        /// Two handles are compared by the native side rather than by comparing the IntPtr values
        /// in managed code.
        /// </summary>
        [DllImport("cysuvclib.dll", EntryPoint = "CysIsSameDevie", CharSet = CharSet.Unicode)]
        public static extern bool IsSameDevie(System.IntPtr pCam1, System.IntPtr pCam2);
        /// <summary>
        /// No buffer length is passed, so the caller must give the StringBuilder enough capacity
        /// before the call. The marshaler hands native code a buffer of that capacity and copies
        /// the text back.
        /// </summary>
        [DllImport("cysuvclib.dll", EntryPoint = "CysGetFriendlyName", CharSet = CharSet.Unicode)]
        public static extern bool GetFriendlyName(System.IntPtr pCam, StringBuilder wszName);
        [DllImport("cysuvclib.dll", EntryPoint = "CysGetDisplayName", CharSet = CharSet.Unicode)]
        public static extern bool GetDisplayName(System.IntPtr pCam, StringBuilder wszName);
        /// <summary>
        /// The pin category (Pin_Preview or Pin_Still below) selects which output is listed. The
        /// count is written through the ref argument.
        /// </summary>
        [DllImport("cysuvclib.dll", EntryPoint = "CysEnumMediaTypes", CharSet = CharSet.Unicode)]
        public static extern int EnumMediaTypes(IntPtr pCam, Guid guidPinCategory, ref int pCount);
        /// <summary>
        /// The ref arguments are filled in by native code. The format Guid can then be compared
        /// with Format_YUY2 or Format_MJPG.
        /// </summary>
        [DllImport("cysuvclib.dll", EntryPoint = "CysGetMediaTypeFromIndex", CharSet = CharSet.Unicode)]
        public static extern int GetMediaTypeFromIndex(IntPtr pCam, Guid guidPinCategory, int index,
                                                          ref Guid pguidFormat, ref int plWidth, ref int plHeight);
        [DllImport("cysuvclib.dll", EntryPoint = "CysGetCurrentMediaType", CharSet = CharSet.Unicode)]
        public static extern int GetCurrentMediaType(IntPtr pCam, Guid guidPinCategory,
                                                        ref Guid pguidFormat, ref int plWidth, ref int plHeight);
        [DllImport("cysuvclib.dll", EntryPoint = "CysSetMediaType", CharSet = CharSet.Unicode)]
        public static extern bool SetMediaType(IntPtr pCam, Guid guidPinCategory, Guid guidFormat,
                                                  int lWidth, int lHeight, bool streaming);
        [DllImport("cysuvclib.dll", EntryPoint = "CysCallPreviewMediaTypePage", CharSet = CharSet.Unicode)]
        public static extern bool CallPreviewMediaTypePage(IntPtr pCam, IntPtr hwndParent, bool startstreaming);
        /// <summary>
        /// A property is picked by the pair (type, index): type takes a PropType value and index a
        /// PropIndex value from the matching group. The ref arguments receive its min, max, step,
        /// default and flag.
        /// </summary>
        [DllImport("cysuvclib.dll", EntryPoint = "CysGetDefaultPropty", CharSet = CharSet.Unicode)]
        public static extern bool GetDefaultPropty(IntPtr pCam, int type, int index, ref int pmin, ref int pmax, 
                                                      ref int pstep, ref int pdefaultVal, ref int pdefaultFlag);
        /// <summary>
        /// This getter and SetProperty below use the same (type, index) pairing as
        /// GetDefaultPropty.
        /// </summary>
        [DllImport("cysuvclib.dll", EntryPoint = "CysGetProperty", CharSet = CharSet.Unicode)]
        public static extern bool GetProperty(IntPtr pCam, int type, int index, ref int pval, ref int pflag);
        [DllImport("cysuvclib.dll", EntryPoint = "CysSetProperty", CharSet = CharSet.Unicode)]
        public static extern bool SetProperty(IntPtr pCam, int type, int index, int val, int flag);
        [DllImport("cysuvclib.dll", EntryPoint = "CysCallPropertyPage", CharSet = CharSet.Unicode)]
        public static extern bool CallPropertyPage(IntPtr pCam, IntPtr hwndParent);
        [DllImport("cysuvclib.dll", EntryPoint = "CysOpenDevice", CharSet = CharSet.Unicode)]
        public static extern bool OpenDevice(IntPtr pCam);
        [DllImport("cysuvclib.dll", EntryPoint = "CysConfigDevice", CharSet = CharSet.Unicode)]
        public static extern bool ConfigDevice(IntPtr pCam);
        [DllImport("cysuvclib.dll", EntryPoint = "CysCloseDevice", CharSet = CharSet.Unicode)]
        public static extern void CloseDevice(IntPtr pCam);
        [DllImport("cysuvclib.dll", EntryPoint = "CysGetOpenStatus", CharSet = CharSet.Unicode)]
        public static extern int GetOpenStatus(IntPtr pCam);
        [DllImport("cysuvclib.dll", EntryPoint = "CysStartStreaming", CharSet = CharSet.Unicode)]
        public static extern bool StartStreaming(IntPtr pCam);
        [DllImport("cysuvclib.dll", EntryPoint = "CysStopStreaming", CharSet = CharSet.Unicode)]
        public static extern bool StopStreaming(IntPtr pCam);
        [DllImport("cysuvclib.dll", EntryPoint = "CysGetVideoStatus", CharSet = CharSet.Unicode)]
        public static extern int GetVideoStatus(IntPtr pCam);
        [DllImport("cysuvclib.dll", EntryPoint = "CysCaculateFrameRate", CharSet = CharSet.Unicode)]
        public static extern double CaculateFrameRate(IntPtr pCam, bool enable, int interval);
        /// <summary>
        /// GrabberStreamingFrame below takes a byte[] with no length argument. The marshaler passes
        /// a pointer to the first element, so the array's length has to come from the size reported
        /// here.
        /// </summary>
        [DllImport("cysuvclib.dll", EntryPoint = "CysGrabberStreamingFrameSize", CharSet = CharSet.Unicode)]
        public static extern bool GrabberStreamingFrameSize(IntPtr pCam, ref int lbufSize);
        [DllImport("cysuvclib.dll", EntryPoint = "CysGrabberStreamingFrame", CharSet = CharSet.Unicode)]
        public static extern bool GrabberStreamingFrame(IntPtr pCam, byte[] pImageBuf);
        [DllImport("cysuvclib.dll", EntryPoint = "CysTrigStill", CharSet = CharSet.Unicode)]
        public static extern bool TrigStill(IntPtr pCam);
        /// <summary>
        /// The delegate gets only a pointer and a length, so frame bytes must be copied out, e.g.
        /// Marshal.Copy(pBuffer, arr, 0, lBufferSize). The delegate instance passed to
        /// RegisterStreamingCallback must stay referenced from managed code for as long as native
        /// code may call it. Otherwise the garbage collector can reclaim it.
        /// </summary>
        public delegate void CallbackDelegateStreamingCB(IntPtr pCam, IntPtr pBuffer, int lBufferSize);
        [DllImport("cysuvclib.dll", EntryPoint = "CysRegisterStreamingCallback", CharSet = CharSet.Unicode)]
        public static extern bool RegisterStreamingCallback(IntPtr pCam, CallbackDelegateStreamingCB callback);
        /// <summary>
        /// The same lifetime rule applies to this still-image delegate. It also carries a flag,
        /// isSoftwareTrig, alongside the buffer.
        /// </summary>
        public delegate void CallbackDelegateStillCB(IntPtr pCam, IntPtr pBuffer, int lBufferSize, bool isSoftwareTrig);
        [DllImport("cysuvclib.dll", EntryPoint = "CysRegisterStillCallback", CharSet = CharSet.Unicode)]
        public static extern bool RegisterStillCallback(IntPtr pCam, CallbackDelegateStillCB callback);
        /// <summary>
        /// The path is marshaled as a null-terminated UTF-16 string.
        /// </summary>
        [DllImport("cysuvclib.dll", EntryPoint = "CysStartRecording", CharSet = CharSet.Unicode)]
        public static extern bool StartRecording(IntPtr pCam, string wszRecordFilePath);
        [DllImport("cysuvclib.dll", EntryPoint = "CysStopRecording", CharSet = CharSet.Unicode)]
        public static extern bool StopRecording(IntPtr pCam);

        public enum OpenStatus
        {
            Closed = 0,
            Opened = 1
        };

        public enum VideoStatus
        {
            Stoped = 0,
            Streaming = 1,
            Paused = 2,
            StreamingCapture = 3
        };

        public enum PropType
        {
            ProcAmp = 0,
            CamCtl = 1
        };

        /// <summary>
        /// Values restart at 0 where the CamCtl group begins. The index alone is ambiguous and only
        /// means something together with PropType.
        /// </summary>
        public enum PropIndex
        {
            Brightness = 0,
            Contrast = 1,
            Hue = 2,
            Saturation = 3,
            Sharpness = 4,
            Gamma = 5,
            Colorenable = 6,
            Whitebalance = 7,
            BacklightCompensation = 8,
            Gain = 9,
            Reserved1 = 10,
            Reserved2 = 11,
            Reserved3 = 12,
            PowerLine = 13,
            /// <summary>
            /// Pan has the same numeric value as Brightness, and likewise for the rest of this
            /// group. So Enum.ToString cannot tell them apart, and a switch using both as case
            /// labels won't compile.
            /// </summary>
            Pan = 0,
            Tilt = 1,
            Roll = 2,
            Zoom = 3,
            Exposure = 4,
            Iris = 5,
            Focus = 6
        };

        /// <summary>
        /// Each getter parses its string into a new Guid on every call. Guid is a value type with
        /// value equality, so == against a format returned by native code still works.
        /// </summary>
        public static Guid Format_YUY2
        {
            get { return new Guid("32595559-0000-0010-8000-00AA00389B71"); }
        }

        public static Guid Format_MJPG
        {
            get { return new Guid("47504A4D-0000-0010-8000-00AA00389B71"); }
        }

        /// <summary>
        /// Pin_Preview and Pin_Still are the guidPinCategory values that choose which output the
        /// media-type imports act on.
        /// </summary>
        public static Guid Pin_Preview
        {
            get { return new Guid("fb6c4282-0353-11d1-905f-0000c0cc16ba"); }
        }

        public static Guid Pin_Still
        {
            get { return new Guid("fb6c428a-0353-11d1-905f-0000c0cc16ba"); }
        }
    }
}
