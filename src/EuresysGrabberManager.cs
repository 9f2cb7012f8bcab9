using System;
using System.Reactive.Linq;
using Aurora.Api;
using Euresys.EGrabber;
using VisionCommon.VisionEnv;


namespace MilCamera
{
    public class EuresysGrabberManager
    {
        private static IDisposable _EventDisposable;
        private static Logger _Logger = new Logger(typeof(EuresysGrabberManager).Name);
        private static readonly object _Lock = new object();

        public static string CtiPath { get; set; }
        public static EGenTL EGenTL { get; set; }
        public static EGrabberDiscovery EGrabberDiscovery { get; set; }


        public static int Create(string ctiPath)
        {
            try
            {
                // Each object is built only when missing, so repeated calls reuse the loaded
                // driver and rerun discovery only after Dispose; a later call's ctiPath is ignored
                // while EGenTL exists.
                if (EGenTL == null)
                {
                    EGenTL = new EGenTL(ctiPath);
                }

                if (EGrabberDiscovery == null)
                {
                    var discovery = new EGrabberDiscovery(EGenTL);
                    _Logger.FuncI("Discovering grabbers...");
                    discovery.Discover(true);
                    EGrabberDiscovery = discovery;
                    _Logger.FuncI("Discovering completed.");
                }

                SetObservable();
                _Logger.FuncI("EuresysGrabberManager was created successfully.");
                return 0;
            }
            catch (Exception e)
            {
                _Logger.FuncE(e.Message);
                // Any failure, including a bad ctiPath, returns -1000000 instead of throwing; 0
                // means success.
                return -1000000;
            }
        }
        private static void SetObservable()
        {
            if (_EventDisposable == null)
            {
                // Subscribes once; on the system shutdown event, Dispose releases the grabber
                // resources without the host calling it.
                _EventDisposable = Observable.Merge(
                        VisionEnv.AuroraEnv.EventObservable.AsObservable("AURORA_SYS_SHUTDOWN"))
                    .Subscribe(_ => Dispose());
            }
        }

        public static bool IsCreated()
        {
            // True only when all three steps of Create finished.
            if (EGenTL != null && EGrabberDiscovery != null && _EventDisposable != null)
                return true;

            return false;
        }


        public static void Dispose()
        {
            _EventDisposable?.Dispose();
            _EventDisposable = null;

            // The discovery object is built on EGenTL, so it is released before EGenTL; reversing
            // these steps would dispose the library while discovery still holds it.
            EGrabberDiscovery?.Dispose();
            EGrabberDiscovery = null;

            EGenTL?.Dispose();
            EGenTL = null;
        }
    }
}
