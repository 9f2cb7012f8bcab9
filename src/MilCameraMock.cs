/*
 * Simulates a MIL frame-grabber camera by replaying image files from a per-device folder instead
 * of acquiring from hardware. Activation sizes the MIL buffers from the first loaded file and
 * allocates them. Each grab restores the next file into an original buffer, flips and rotates it
 * into a filtered buffer, then crops it into the buffer handed back. It stamps a running index on
 * that buffer and pushes it to the display and, while flying, into the processing-buffer ring.
 * Live and normal grabs use separate filtered and cropped buffers, chosen by IsLiveOn at every
 * stage, and live mode repeats GrabSync on a background task until LiveOff.
 */
using Aurora.Api;
using Aurora.Api.DataType;
using Matrox.MatroxImagingLibrary;
using MilCamera.Properties;
using MilCommon;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using VisionCommon;
using VisionCommonUI;

namespace MilCamera
{
    public class MilCameraMock : CameraBase
    {
        /// <summary>
        /// Failure code returned by this class's failure paths; success is ResultCode.OK.
        /// </summary>
        private const int ResultFailed = -1000000;

        private IMilCameraDisplay _MilCameraDisplay;
        private MilImgFlipAndRotationTool _MilImgFlipAndRotationTool;

        /// <summary>
        /// Holds every matching file path; grabs re-read files from these paths, while _DummyImgs
        /// is only used to size the buffers.
        /// </summary>
        private List<string> _DummyImgPaths = new List<string>();
        private List<Bitmap> _DummyImgs = new List<Bitmap>();
        /// <summary>
        /// MbufRestore allocates this on each grab and the same grab frees it again, so it is
        /// M_NULL between grabs.
        /// </summary>
        private MIL_ID _OriginalImage = MIL.M_NULL;
        private MIL_ID _FilteredImage = MIL.M_NULL;
        /// <summary>
        /// Live counterpart of _FilteredImage, used while IsLiveOn so the live loop writes into
        /// different buffers than a normal grab.
        /// </summary>
        private MIL_ID _FilteredLiveImage = MIL.M_NULL;
        private MIL_ID _CroppedImage = MIL.M_NULL;
        private MIL_ID _CroppedLiveImage = MIL.M_NULL;
        /// <summary>
        /// Position in _DummyImgPaths of the next file to replay; wraps back to 0 after the last
        /// one.
        /// </summary>
        private int _DummyImgCounter = 0;

        public MilCameraMock(string deviceId) : base(deviceId)
        {
            LOG = new Logger($"MilCameraMock[{deviceId}]");

            // Loading runs on the thread pool, so the constructor returns before any file is read
            // and activation sizes from whatever has loaded by then.
            Task.Run(() =>
            {
                SetDummyImages();
            });
        }

        private void SetDummyImages()
        {
            try
            {
                // For a DeviceId of "Cam1" this is the "_dummyImages/Cam1" folder under the
                // current directory; a missing folder throws, is logged, and leaves both lists
                // empty so every GrabSync fails.
                var dir = Path.Combine(Environment.CurrentDirectory, "_dummyImages", DeviceId);
                // Files are grouped by extension in the order bmp, png, jpg, jpeg, and replay
                // follows that order.
                _DummyImgPaths.AddRange(Directory.EnumerateFiles(dir, "*.bmp", SearchOption.TopDirectoryOnly));
                _DummyImgPaths.AddRange(Directory.EnumerateFiles(dir, "*.png", SearchOption.TopDirectoryOnly));
                _DummyImgPaths.AddRange(Directory.EnumerateFiles(dir, "*.jpg", SearchOption.TopDirectoryOnly));
                _DummyImgPaths.AddRange(Directory.EnumerateFiles(dir, "*.jpeg", SearchOption.TopDirectoryOnly));

                // All paths are added before any bitmap is loaded, so a file that fails to load
                // stops the loop and leaves its path and later paths without bitmaps.
                foreach (var file in _DummyImgPaths)
                {
                    LOG.FuncI("Current Img File : {0} ", file);
                    _DummyImgs.Add((Bitmap)Image.FromFile(file));
                }
            }
            catch (Exception ex)
            {
                LOG.FuncE(ex.Message);
            }
        }

        protected override int DoActivate(IDeviceConfig config)
        {
            // Init, the allocators and the flip tool all read CamConfig, so it has to be set
            // before anything else here.
            CamConfig = config as CamConfig;

            var camId = CamRecipe.GetCamIdFromDevId(DeviceId);
            _MilImgFlipAndRotationTool = new MilImgFlipAndRotationTool(camId, CamConfig);

            var ret = Init();

            if(ret == ResultCode.OK)
            {
                // The rotation check runs only after every buffer was allocated successfully.
                CheckImageBufferRotationChanged();
            }

            return ret;
        }

        private int Init()
        {
            // The MIL system must exist before any buffer is allocated, and SetImageSize must run
            // before AllocImages because the allocators size buffers from CamConfig.ImageSize.
            MilEnvironment.Instance.AllocSys(CamConfig.CamConnConfig.BoardType, CamConfig.CamConnConfig.BoardSlotPos);
            if (!MilEnvironment.Instance.HasValidLicense())
            {
                LOG.FuncE("No MIL License.");
                return ResultFailed;
            }

            if (SetImageSize() != ResultCode.OK)
            {
                MessageBoxUtil.ShowMessageBoxError(VisionCommonUI.Resources.StrTokens.MSG_E_ImageSizeSettingError);
                return ResultFailed;
            }

            if (AllocImages() != ResultCode.OK)
            {
                LOG.FuncE("AllocImage Error.");
                return ResultFailed;
            }

            return ResultCode.OK;
        }

        protected int AllocImages()
        {
            try
            {
                // Every allocation is attempted even after one fails; any non-OK result fails the
                // whole call, and buffers that did succeed stay allocated.
                List<int> retlist = new List<int>();
                retlist.Add(AllocFilteredImage(ref _FilteredImage));
                retlist.Add(AllocFilteredImage(ref _FilteredLiveImage));
                retlist.Add(AllocCroppedImage(ref _CroppedImage));
                retlist.Add(AllocCroppedImage(ref _CroppedLiveImage));

                retlist.AddRange(AllocProcImages());

                foreach (var ret in retlist)
                {
                    if (ret != ResultCode.OK)
                    {
                        return ResultFailed;
                    }
                }
            }
            catch (Exception ex)
            { 
                LOG.E(ex.Message);
                return ResultFailed;
            }
            
            return ResultCode.OK;
        }
        private int SetImageSize()
        {
            try
            {
                // A 1920x1080 first file gives a 1920x1080 ImageSize; with no file loaded yet the
                // size falls back to 2448x2048.
                if (_DummyImgs.Count > 0)
                {
                    CamConfig.ImageSize.Width = _DummyImgs[0].Width;
                    CamConfig.ImageSize.Height = _DummyImgs[0].Height;
                }
                else
                {
                    CamConfig.ImageSize.Width = 2448;
                    CamConfig.ImageSize.Height = 2048;
                }

                // Buffers are always single-channel 8-bit, whatever format the files have.
                CamConfig.ImageSize.Channel = 1;
                CamConfig.ImageSize.BitDepth = 8;
            }
            catch (Exception ex)
            {
                LOG.E(ex.Message);
                return ResultFailed;
            }
            return ResultCode.OK;
        }

        protected override int DoDeactivate()
        {
            return Dispose();
        }

        private int Dispose()
        {
            try
            {
                FreeImages();
                return ResultCode.OK;
            }
            catch (Exception ex)
            {
                LOG.FuncE(ex.Message);
            }

            return ResultFailed;
        }

        private void FreeImages()
        {
            try
            {
                // Each buffer allocated in AllocImages, and by GrabSync, is released here.
                MilEnvironment.FreeImage(_OriginalImage);
                MilEnvironment.FreeImage(_FilteredImage);
                MilEnvironment.FreeImage(_FilteredLiveImage);
                MilEnvironment.FreeImage(_CroppedImage);
                MilEnvironment.FreeImage(_CroppedLiveImage);

                MilEnvironment.FreeImage(_ParentImage);

                // The count must match how AllocProcImages filled _ProcImages: one per child
                // row/column entry in child mode, otherwise ProcBufSize.
                var childImageCount = CamConfig.ChildImage.Enabled ? CamConfig.ChildImage.ChildBufRowCols.Count :
                    CamConfig.HwTrigConfig.ProcBufSize;
                MilEnvironment.FreeProcImages(childImageCount, _ProcImages);
            }
            catch (Exception ex)
            {
                LOG.E(ex.Message);
            }
        }

        #region Common Functions
        /// <summary>
        /// No hardware is involved, so connected just means activated.
        /// </summary>
        public override bool IsConnected()
        {
            return IsActivated;
        }

        public override int GetGain()
        {
            throw new NotSupportedException();
        }

        public override int SetGain(int gain)
        {
            throw new NotSupportedException();
        }

        public override int GetExposure()
        {
            throw new NotSupportedException();
        }

        public override int GetMinExposure()
        {
            throw new NotSupportedException();
        }

        public override int GetMaxExposure()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Accepted and logged only; VerifyChildImage depends on this call succeeding.
        /// </summary>
        public override int SetExposure(int exposureTime_ms)
        {
            LOG.I($"Exposure Time Set : {exposureTime_ms} ms");

            return ResultCode.OK;
        }

        public override int ResetFlipAndRotation(FlipAndRotation flipAndRotation)
        {
            // The tool is null until DoActivate, in which case nothing changes but OK is still
            // returned.
            _MilImgFlipAndRotationTool?.ResetFlipAndRotation(flipAndRotation);

            return ResultCode.OK;
        }


        private int AllocOriginalImage(ref MIL_ID image)
        {
            return MilEnvironment.Instance.AllocOriginalImage(CamConfig, ref image);
        }

        private int AllocFilteredImage(ref MIL_ID image)
        {
            return MilEnvironment.Instance.AllocFilteredImage(CamConfig, ref image);
        }

        private int AllocCroppedImage(ref MIL_ID image)
        {
            return MilEnvironment.Instance.AllocCroppedImage(CamConfig, ref image);
        }

        #endregion Common Functions

        #region For Frame Grabber
        /// <summary>
        /// Clones the non-live cropped buffer; the caller owns the clone and must free it, as
        /// VerifyChildImage does.
        /// </summary>
        public override object CloneImageBuffer()
        {
            return MilEnvironment.CloneImage(_CroppedImage);
        }

        public override ICameraDisplay GetDisplay()
        {
            return _MilCameraDisplay;
        }

        public override void SetDisplay(ICameraDisplay cameraDisplay)
        {
            _MilCameraDisplay = cameraDisplay as IMilCameraDisplay;
        }

        public override ImageSize GetImageSize()
        {
            return MilEnvironment.Instance.GetImageSize(CamConfig);
        }

        public override int GetGrabImageFromBuffer(ICameraDisplay cameraDisplay, ref object image)
        {
            MilEnvironment.ClearImage(image);
            MilEnvironment.ClearImage(_OriginalImage);

            return GrabSync(cameraDisplay, ref image);
        }

        /// <summary>
        /// The result is produced in this order: restore the file, flip and rotate, crop, stamp the
        /// index, free the original, advance the counter, then feed the flying ring and the
        /// display.
        /// </summary>
        public override int GrabSync(ICameraDisplay cameraDisplay, ref object image)
        {
            SetDisplay(cameraDisplay);
            MilEnvironment.ClearImage(image);
            MilEnvironment.ClearImage(_OriginalImage);
            // With no files loaded, the call returns ResultFailed after only clearing the buffers.
            if (_DummyImgPaths.Count > 0)
            {
                try
                {
                    // If the current file has been removed, the call fails without advancing the
                    // counter, so later calls keep failing on the same path.
                    if (File.Exists(_DummyImgPaths[_DummyImgCounter]))
                    {
                        // Serializes grabs from the live loop and other callers, which share the
                        // original, filtered and cropped buffers and the counter.
                        lock (LockThis)
                        {
                            MIL.MbufRestore(_DummyImgPaths[_DummyImgCounter],
                                MilEnvironment.Instance.GetSystem(CamConfig.CamConnConfig.BoardType, CamConfig.CamConnConfig.BoardSlotPos),
                                ref _OriginalImage);

                            FlipAndRotateImage();

                            CropImage();

                            // The caller receives this class's own buffer, not a copy, so the next
                            // grab overwrites its contents.
                            image = IsLiveOn() ? _CroppedLiveImage : _CroppedImage;

                            // The counter is 0-based and the stamp 1-based, so the first file is
                            // labelled 1.
                            AddImageIndex(_DummyImgCounter + 1, (MIL_ID)image);

                            // Freed every grab because MbufRestore allocates a fresh buffer each
                            // time.
                            MIL.MbufFree(_OriginalImage);
                            _OriginalImage = MIL.M_NULL;

                            _DummyImgCounter++;
                            // With 3 files, a counter of 2 becomes 3, fails the check, and resets
                            // to 0.
                            if (!(_DummyImgCounter < _DummyImgPaths.Count))
                            {
                                _DummyImgCounter = 0;
                            }

                            SetFlyingImage();

                            SetDisplayImage();
                        }

                        return ResultCode.OK;
                    }
                }
                catch (Exception ex)
                {
                    LOG.E(ex.Message);
                    return ResultFailed;
                }
            }

            return ResultFailed;
        }

        private List<int> AllocProcImages()
        {
            var retlist = new List<int>();

            // Processing buffers are only allocated when hardware triggering can occur.
            if (!CamConfig.IsAlwaysSwTrigger())
            {
                // Any previous set is freed first, so activating again replaces the buffers rather
                // than adding to them.
                if (_ProcImages?.Length > 0)
                {
                    MilEnvironment.FreeProcImages(_ProcImages.Length, _ProcImages);
                }

                if (CamConfig.ChildImage.Enabled)
                {
                    retlist.Add(MilEnvironment.Instance.AllocParentImage(CamConfig, ref _ParentImage));

                    retlist.Add(MilEnvironment.Instance.AllocChildImages(CamConfig, _ParentImage, ref _ProcImages));
                }
                else
                {
                    // The array is sized to ProcBufSize before the allocator fills each slot.
                    _ProcImages = new object[CamConfig.HwTrigConfig.ProcBufSize];
                    retlist.Add(MilEnvironment.Instance.AllocProcImages(CamConfig, CamConfig.HwTrigConfig.ProcBufSize, ref _ProcImages));
                }
            }

            return retlist;
        }
        #endregion For Frame Grabber

        #region Flying
        public override int StartFlying(FovInfo fovInfo, object param = null)
        {   
            // A second start while running is refused, which keeps the ring index from being reset
            // mid-run.
            if (IsFlyingRunning())
            {
                LOG.FuncW("Flying Already Running...");
                return ResultFailed;
            }

            LOG.I("Flying Start.");

            try
            {
                var display = CameraDisplayManager.GetDisplay(fovInfo, eDisplayType.ScrollViewer);
                SetDisplay(display);

                // Flying images are copied into the ring starting at slot 0.
                _FlyingIdx = 0;

                _IsFlyingRunning = true;
            }
            catch (Exception ex)
            {
                LOG.FuncE(ex.Message);
                return ResultFailed;
            }

            return ResultCode.OK;
        }

        public override int StopFlying(object param = null)
        {
            LOG.I("Flying Stopped.");
            try
            {
                _IsFlyingRunning = false;
            }
            catch (Exception ex)
            {
                LOG.FuncE(ex.Message);
                return ResultFailed;
            }

            return ResultCode.OK;
        }

        private void SetFlyingImage()
        {
            // Runs only when the trigger mode is flying and StartFlying has been called.
            if (!CamConfig.TriggerMode.IsFlying || !IsFlyingRunning())
            {
                return;
            }

            try
            {
                FlipAndRotateImage();
                CropImage();

                // With 4 proc buffers, an index of 4 wraps to 0, slot 0 is written, and the index
                // becomes 1.
                _FlyingIdx = _FlyingIdx < _ProcImages.Length ? _FlyingIdx : 0;
                MilEnvironment.CopyImage(_CroppedImage, (MIL_ID)_ProcImages[_FlyingIdx++]);

                SetDisplayImage();
            }
            catch (Exception ex)
            {
                LOG.FuncE(ex.Message);
            }
        }
        #endregion Flying

        public override int VerifyChildImage(ICameraDisplay cameraDisplay, ref object image)
        {
            try
            {
                SetDisplay(cameraDisplay);

                var tempImg = CloneImageBuffer();
                for (int i = 0; i < _ProcImages.Length; i++)
                {
                    // Each buffer i gets an exposure of (i + 1) * 5 ms, e.g. 5 ms for the first
                    // and 20 ms for the fourth; here that only logs.
                    SetExposure((i + 1) * 5);

                    // GrabSync hands back the camera's own buffer, so tempImg stays the clone to free.
                    object grabbed = tempImg;
                    GrabSync(_MilCameraDisplay, ref grabbed);

                    MilEnvironment.CopyImage((MIL_ID)grabbed, (MIL_ID)_ProcImages[i]);
                }

                // The parent image is returned once every processing buffer has been filled from a
                // successive file.
                image = GetParentImage();

                MilEnvironment.FreeImage(tempImg);
            }
            catch (Exception ex)
            {
                LOG.FuncE(ex.Message);
                return ResultFailed;
            }

            return ResultCode.OK;
        }

        /// <summary>
        /// On a 2448x2048 buffer the centre X is 1224, so the text starts at x = 1164 and y = 2048
        /// - 90 = 1958, near the bottom centre.
        /// </summary>
        private void AddImageIndex(int index, MIL_ID filteredImage)
        {
            if (filteredImage == MIL.M_NULL)
            {
                return;
            }

            var imageSize = MilEnvironment.GetImageSize(filteredImage);
            var imageCenter = MilEnvironment.GetImageCenter(filteredImage);
            var offset = 60;
            var x = imageCenter.X - offset;
            var y = imageSize.Height - (offset * 1.5f);

            // The font scale is set to 6 for the stamp and restored to 1, because M_DEFAULT is
            // shared with other graphics calls.
            MIL.MgraFontScale(MIL.M_DEFAULT, 6, 6);
            MIL.MgraText(MIL.M_DEFAULT, filteredImage, x, y, $"{index}");
            MIL.MgraFontScale(MIL.M_DEFAULT, 1, 1);
        }

        private void SetDisplayImage()
        {
            if (_MilCameraDisplay == null)
            {
                return;
            }

            // The same IsLiveOn choice as FlipAndRotateImage and CropImage, so the display shows
            // the buffer the current grab produced.
            if (IsLiveOn())
            {
                _MilCameraDisplay.SetImage(_CroppedLiveImage);
            }
            else
            {
                _MilCameraDisplay.SetImage(_CroppedImage);
            }
        }

        private void FlipAndRotateImage()
        {
            if (_OriginalImage == MIL.M_NULL)
            {
                LOG.FuncE("_OriginalImage is null.");
                return;
            }

            if (IsLiveOn())
            {
                _MilImgFlipAndRotationTool.FlipAndRotation(_OriginalImage, ref _FilteredLiveImage);
            }
            else
            {
                _MilImgFlipAndRotationTool.FlipAndRotation(_OriginalImage, ref _FilteredImage);
            }
        }

        private void CropImage()
        {
            // MilEnvironment.CropImage returns a buffer id that replaces the stored cropped buffer
            // for the active mode.
            var cropRoi = GetCropRoi();
            if (IsLiveOn())
            {
                _CroppedLiveImage = MilEnvironment.CropImage(_FilteredLiveImage, cropRoi);
            }
            else
            {
                _CroppedImage = MilEnvironment.CropImage(_FilteredImage, cropRoi);
            }
        }

        #region Live
        public override void StartLive(ICameraDisplay cameraDisplay)
        {
            // The live crop buffer exists only after a successful activation, so live mode cannot
            // start before it.
            if (_CroppedLiveImage == MIL.M_NULL)
            {
                MessageBoxUtil.ShowMessageBoxError(string.Format(VisionCommonUI.Resources.StrTokens.MSG_E_SomethingNotAllocated, "_CroppedLiveImage"));
                return;
            }

            lock (_LiveLock)
            {
                SetDisplay(cameraDisplay);

                // Only the first start launches the loop; later calls while live just switch the
                // display.
                if (!IsLiveOn())
                {
                    LiveOn();

                    Task.Run(() =>
                    {
                        StartLive_Simul();
                    });
                }
            }
        }

        public override void StopLive()
        {
            lock (_LiveLock)
            {
                if (IsLiveOn())
                {
                    LiveOff();
                }
            }
        }

        private void StartLive_Simul()
        {
            try
            {
                object image = null;

                // StopLive ends the loop at the next check; with LiveDelay_Ms at 100, grabs repeat
                // at most about ten times a second.
                while (IsLiveOn())
                {
                    GrabSync(_MilCameraDisplay, ref image);

                    Thread.Sleep(CamConfig.LiveDelay_Ms);
                }
            }
            catch (Exception ex)
            {
                LOG.FuncE(ex.Message);
            }
        }
        #endregion Live

        #region UnUsed
        /// <summary>
        /// Returns MIL.M_NULL when the display holds no image.
        /// </summary>
        public override object GetImageFromDisplay(ICameraDisplay cameraDisplay)
        {
            var display = cameraDisplay as IMilCameraDisplay;

            if (display.IsSetImage())
            {
                return display.GetImage();
            }

            LOG.FuncE("Image of milCameraDisplay is null.");

            return MIL.M_NULL;
        }

        /// <summary>
        /// Reports ResultCode.OK as the initial exposure value.
        /// </summary>
        public override int GetInitialExposure()
        {
            return ResultCode.OK;
        }
        #endregion UnUsed
    }
}
