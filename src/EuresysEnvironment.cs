/*
 * Lazily creates one shared instance under a lock and offers a static check that tells whether a
 * board type is one of three Euresys kinds.
 */
using Aurora.Api;
using MilCommon;
using VisionCommon;

using Matrox.MatroxImagingLibrary;

namespace MilCamera
{
    public class EuresysEnvironment
    {
        #region 변수
        private static readonly Logger _Logger = new Logger("EuresysEnvironment");
        #endregion

        #region 속성
        static object LockObj = new object();
        static EuresysEnvironment _instance = null;
        public static EuresysEnvironment Instance
        {
            get
            {
                // Every read takes the lock, so concurrent first calls still create only one
                // object.
                lock (LockObj)
                {
                    if (_instance == null)
                    {
                        _instance = new EuresysEnvironment();
                    }
                    return _instance;
                }
            }
        }
        #endregion

        #region 초기화
        /// <summary>
        /// Private so that Instance is the only way to get an object.
        /// </summary>
        private EuresysEnvironment()
        {

        }
        #endregion

        #region 메소드
        /// <summary>
        /// Returns true only for the three listed cases; any other value falls through to false.
        /// </summary>
        public static bool IsEuresysBoardType(eBoardType boardType)
        {
            switch (boardType)
            {
                case eBoardType.Euresys_EGrabber:
                case eBoardType.Euresys_MultiCamMx4:
                case eBoardType.Euresys_MultiCamRtx4:
                    return true;
            }

            return false;
        }
        #endregion
    }
}
