// Stand-in for the application's MIL helper library (namespace MilCommon): the display interface the
// host's UI implements, and MilEnvironment, which allocates MIL systems and the camera image buffers
// (original, filtered, cropped, processing, parent/child) over the MIL stand-in.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Aurora.Api.DataType;
using Matrox.MatroxImagingLibrary;
using VisionCommon;

namespace MilCommon
{
    /// <summary>
    /// Implemented by the host's UI; there is no implementation here.
    /// </summary>
    public interface IMilCameraDisplay : ICameraDisplay
    {
        void FitImage(ImageSize size);
        void ClearMeasureGraphics(eGraphicToClear clear);
        eDisplayType GetDisplayType();
        void SetImage(object image);
        bool IsSetImage();
        object GetImage();
        void SetVisibility();
    }

    public class MilEnvironment
    {
        private const int ResultFailed = -1;

        static object LockObj = new object();
        static MilEnvironment _instance = null;
        public static MilEnvironment Instance
        {
            get
            {
                lock (LockObj)
                {
                    if (_instance == null)
                    {
                        _instance = new MilEnvironment();
                    }
                    return _instance;
                }
            }
        }

        private readonly Dictionary<Tuple<eBoardType, int>, MIL_ID> _Systems = new Dictionary<Tuple<eBoardType, int>, MIL_ID>();

        private static readonly object _CropLock = new object();
        private static readonly Dictionary<Tuple<long, int, int, int, int>, MIL_ID> _CropChildren = new Dictionary<Tuple<long, int, int, int, int>, MIL_ID>();

        private MilEnvironment()
        {
        }

        #region System
        public int AllocSys(eBoardType boardType, int slotPos)
        {
            try
            {
                GetSystem(boardType, slotPos);
                return ResultCode.OK;
            }
            catch (Exception)
            {
                return ResultFailed;
            }
        }

        /// <summary>
        /// The system of the board type and slot, allocated on first use.
        /// </summary>
        public MIL_ID GetSystem(eBoardType boardType, int slotPos)
        {
            lock (_Systems)
            {
                var key = Tuple.Create(boardType, slotPos);
                if (!_Systems.TryGetValue(key, out var sys))
                {
                    MIL.MsysAlloc(boardType.ToString(), slotPos, MIL.M_DEFAULT, ref sys);
                    _Systems[key] = sys;
                }
                return sys;
            }
        }

        public bool HasValidLicense()
        {
            // There is no MIL licence on this machine, so the check always fails.
            return false;
        }
        #endregion System

        #region Allocation
        public int AllocOriginalImage(CamConfig camConfig, ref MIL_ID image)
        {
            return AllocImage(camConfig, new Size(camConfig.ImageSize.Width, camConfig.ImageSize.Height), ref image);
        }

        /// <summary>
        /// The original size, with width and height swapped for a 90 or 270 degree rotation.
        /// </summary>
        public int AllocFilteredImage(CamConfig camConfig, ref MIL_ID image)
        {
            return AllocImage(camConfig, GetFilteredSize(camConfig), ref image);
        }

        public int AllocCroppedImage(CamConfig camConfig, ref MIL_ID image)
        {
            return AllocImage(camConfig, GetCropSize(camConfig), ref image);
        }

        /// <summary>
        /// Fills the first count entries with crop-size buffers (boxed MIL_ID); a null or too short array is
        /// replaced by a new one.
        /// </summary>
        public int AllocProcImages(CamConfig camConfig, int count, ref object[] images)
        {
            if (images == null || images.Length < count)
            {
                images = new object[count];
            }

            for (int i = 0; i < count; i++)
            {
                var image = MIL.M_NULL;
                if (AllocCroppedImage(camConfig, ref image) != ResultCode.OK)
                {
                    return ResultFailed;
                }
                images[i] = image;
            }
            return ResultCode.OK;
        }

        /// <summary>
        /// A grid of crop-size cells, (max Col + 1) wide and (max Row + 1) high (1 x 1 with no cells listed).
        /// </summary>
        public int AllocParentImage(CamConfig camConfig, ref object parent)
        {
            var size = GetCropSize(camConfig);
            var rowCols = camConfig.ChildImage.ChildBufRowCols;
            var cols = rowCols.Count > 0 ? rowCols.Max(m => m.Col) + 1 : 1;
            var rows = rowCols.Count > 0 ? rowCols.Max(m => m.Row) + 1 : 1;
            var image = MIL.M_NULL;
            var ret = AllocImage(camConfig, new Size(size.Width * cols, size.Height * rows), ref image);
            parent = image;
            return ret;
        }

        /// <summary>
        /// One crop-size child of the parent per ChildBufRowCols entry, at (Col * width, Row * height);
        /// children is replaced by a new array of that length.
        /// </summary>
        public int AllocChildImages(CamConfig camConfig, object parent, ref object[] children)
        {
            try
            {
                var size = GetCropSize(camConfig);
                var rowCols = camConfig.ChildImage.ChildBufRowCols;
                var result = new object[rowCols.Count];
                for (int i = 0; i < rowCols.Count; i++)
                {
                    var child = MIL.M_NULL;
                    MIL.MbufChild2d((MIL_ID)parent, rowCols[i].Col * size.Width, rowCols[i].Row * size.Height, size.Width, size.Height, ref child);
                    result[i] = child;
                }
                children = result;
                return ResultCode.OK;
            }
            catch (Exception)
            {
                return ResultFailed;
            }
        }
        #endregion Allocation

        #region Buffers
        /// <summary>
        /// Ignores null, M_NULL and buffers already freed.
        /// </summary>
        public static void FreeImage(object image)
        {
            if (image is MIL_ID id && id != MIL.M_NULL)
            {
                MIL.MbufFree(id);
            }
        }

        public static void FreeProcImages(int count, object[] images)
        {
            if (images == null)
            {
                return;
            }

            for (int i = 0; i < Math.Min(count, images.Length); i++)
            {
                FreeImage(images[i]);
            }
        }

        /// <summary>
        /// Clears to 0; ignores null, M_NULL and buffers already freed.
        /// </summary>
        public static void ClearImage(object image)
        {
            if (image is MIL_ID id && id != MIL.M_NULL && MIL.IsBuffer(id))
            {
                MIL.MbufClear(id, 0);
            }
        }

        /// <summary>
        /// A new buffer with the same size and pixels (boxed MIL_ID); M_NULL gives a boxed M_NULL.
        /// </summary>
        public static object CloneImage(MIL_ID image)
        {
            if (image == MIL.M_NULL)
            {
                return MIL.M_NULL;
            }

            var size = GetImageSize(image);
            var clone = MIL.M_NULL;
            MIL.MbufAlloc2d(MIL.M_DEFAULT, size.Width, size.Height, 8 + MIL.M_UNSIGNED, MIL.M_DEFAULT, ref clone);
            MIL.MbufCopy(image, clone);
            return clone;
        }

        /// <summary>
        /// Copies the overlapping region; does nothing when either is M_NULL.
        /// </summary>
        public static void CopyImage(MIL_ID src, MIL_ID dst)
        {
            if (src == MIL.M_NULL || dst == MIL.M_NULL)
            {
                return;
            }

            MIL.MbufCopy(src, dst);
        }

        /// <summary>
        /// A child buffer of src over the ROI (the whole image when its width or height is 0), reused for the
        /// same source and ROI while it is still allocated. M_NULL gives M_NULL.
        /// </summary>
        public static MIL_ID CropImage(MIL_ID src, CropRoi roi)
        {
            if (src == MIL.M_NULL)
            {
                return MIL.M_NULL;
            }

            var size = GetImageSize(src);
            var whole = roi == null || roi.Width == 0 || roi.Height == 0;
            var x = whole ? 0 : roi.X;
            var y = whole ? 0 : roi.Y;
            var w = whole ? size.Width : roi.Width;
            var h = whole ? size.Height : roi.Height;

            lock (_CropLock)
            {
                var key = Tuple.Create((long)src, x, y, w, h);
                if (_CropChildren.TryGetValue(key, out var child) && MIL.IsBuffer(child))
                {
                    return child;
                }

                child = MIL.M_NULL;
                MIL.MbufChild2d(src, x, y, w, h, ref child);
                _CropChildren[key] = child;
                return child;
            }
        }

        /// <summary>
        /// Puts width x height bytes into image, reusing it when it is allocated with that size, otherwise
        /// freeing it and allocating a new one on the default system.
        /// </summary>
        public static int ConvertByteArryToMil(byte[] data, int width, int height, ref MIL_ID image)
        {
            try
            {
                if (image != MIL.M_NULL && MIL.IsBuffer(image))
                {
                    var size = GetImageSize(image);
                    if (size.Width != width || size.Height != height)
                    {
                        MIL.MbufFree(image);
                        image = MIL.M_NULL;
                    }
                }
                else
                {
                    image = MIL.M_NULL;
                }

                if (image == MIL.M_NULL)
                {
                    MIL.MbufAlloc2d(MIL.M_DEFAULT, width, height, 8 + MIL.M_UNSIGNED, MIL.M_DEFAULT, ref image);
                }
                MIL.MbufPut(image, data);
                return ResultCode.OK;
            }
            catch (Exception)
            {
                return ResultFailed;
            }
        }
        #endregion Buffers

        #region Size
        /// <summary>
        /// The size a grab hands out (the crop size), with Channel and BitDepth from the config.
        /// </summary>
        public ImageSize GetImageSize(CamConfig camConfig)
        {
            var size = GetCropSize(camConfig);
            return new ImageSize
            {
                Width = size.Width,
                Height = size.Height,
                Channel = camConfig.ImageSize.Channel,
                BitDepth = camConfig.ImageSize.BitDepth,
            };
        }

        public static ImageSize GetImageSize(MIL_ID image)
        {
            long w = 0;
            long h = 0;
            MIL.MbufInquire(image, MIL.M_SIZE_X, ref w);
            MIL.MbufInquire(image, MIL.M_SIZE_Y, ref h);
            return new ImageSize { Width = (int)w, Height = (int)h, Channel = 1, BitDepth = 8 };
        }

        public static PointF GetImageCenter(MIL_ID image)
        {
            var size = GetImageSize(image);
            return new PointF(size.Width / 2f, size.Height / 2f);
        }

        private static Size GetFilteredSize(CamConfig camConfig)
        {
            var rotation = camConfig.FlipAndRotation.ImageRotation;
            var swap = rotation == eImageRotation.Rotate_90 || rotation == eImageRotation.Rotate_270;
            return swap ? new Size(camConfig.ImageSize.Height, camConfig.ImageSize.Width) :
                new Size(camConfig.ImageSize.Width, camConfig.ImageSize.Height);
        }

        private static Size GetCropSize(CamConfig camConfig)
        {
            var roi = camConfig.CropRoi;
            return roi == null || roi.Width == 0 || roi.Height == 0 ? GetFilteredSize(camConfig) : new Size(roi.Width, roi.Height);
        }

        /// <summary>
        /// An 8-bit buffer of that size on the camera's system.
        /// </summary>
        private int AllocImage(CamConfig camConfig, Size size, ref MIL_ID image)
        {
            try
            {
                var sys = GetSystem(camConfig.CamConnConfig.BoardType, camConfig.CamConnConfig.BoardSlotPos);
                MIL.MbufAlloc2d(sys, size.Width, size.Height, 8 + MIL.M_UNSIGNED, MIL.M_DEFAULT, ref image);
                return ResultCode.OK;
            }
            catch (Exception)
            {
                return ResultFailed;
            }
        }
        #endregion Size
    }
}
