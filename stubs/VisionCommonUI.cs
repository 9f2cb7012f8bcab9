// Stand-in for the application's UI library (namespace VisionCommonUI): the error box writes its
// message to stderr, and the string table holds the texts the plug-in shows.
using System;

namespace VisionCommonUI
{
    public static class MessageBoxUtil
    {
        public static void ShowMessageBoxError(string msg)
        {
            Console.Error.WriteLine($"[MessageBox] {msg}");
        }
    }

    public class Resources
    {
        public static class StrTokens
        {
            public const string MSG_E_DigitizerInitError = "Failed to initialize the digitizer.";
            public const string MSG_E_ImageSizeSettingError = "Failed to set the image size.";
            public const string MSG_E_NoMilLicense = "No valid MIL license.";
            public const string MSG_E_ImageNotAllocated = "Failed to allocate the image buffers.";
            public const string MSG_E_TriggerSettingError = "Failed to set the trigger.";
            public const string MSG_E_ExposureTimeSettingError = "Failed to set the exposure time.";
            public const string MSG_E_SomethingNotAllocated = "{0} is not allocated.";
        }
    }
}
