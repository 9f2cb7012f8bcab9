using Aurora.Api;
using MilCommon;
using System;
using VisionCommon;

namespace MilCamera
{
    /// <summary>
    /// Copies or transforms a source MIL image into a filtered buffer according to the flip and
    /// rotation settings of one camera.
    /// </summary>
    public class MilImgFlipAndRotationTool : ImgToolBase
    {
        private Logger _Logger;

        public MilImgFlipAndRotationTool(eCamId camId, CamConfig camConfig) : base(camId, camConfig)
        {
            _Logger = new Aurora.Api.Logger($"MilImgFlipAndRotationTool[{camId}]");
        }

        public void FlipAndRotation(Matrox.MatroxImagingLibrary.MIL_ID srcImage, 
            ref Matrox.MatroxImagingLibrary.MIL_ID filteredImage)
        {
            try
            {
                if(IsFlipEnabled() && !IsRotationEnabled())
                {
                    ApplyFlip(srcImage, ref filteredImage);
                }
                else if(!IsFlipEnabled() && IsRotationEnabled())
                {
                    ApplyRotation(srcImage, ref filteredImage);
                }
                else if(IsFlipEnabled() && IsRotationEnabled())
                {
                    // When both are enabled, the flip is done in place on the source, so the
                    // caller's original buffer is changed before it is rotated into the output.
                    ApplyFlip(srcImage, ref srcImage);
                    ApplyRotation(srcImage, ref filteredImage);
                }
                else
                {
                    // With neither enabled the image is still copied, so the caller can always
                    // read from the filtered buffer.
                    MilEnvironment.CopyImage(srcImage, filteredImage);
                }
            }
            catch (Exception ex)
            {
                _Logger.FuncE(ex.Message);
            }
        }

        private void ApplyFlip(Matrox.MatroxImagingLibrary.MIL_ID image, ref Matrox.MatroxImagingLibrary.MIL_ID flipedImage)
        {
            try
            {
                // Updown maps to a vertical flip; every other value, including none, gives a
                // horizontal flip.
                var flipType = CamConfig.FlipAndRotation.ImageFlip.Equals(eImageFlip.Updown) ?
                                                Matrox.MatroxImagingLibrary.MIL.M_FLIP_VERTICAL : Matrox.MatroxImagingLibrary.MIL.M_FLIP_HORIZONTAL;

                Matrox.MatroxImagingLibrary.MIL.MimFlip(image, flipedImage, flipType, Matrox.MatroxImagingLibrary.MIL.M_DEFAULT);
            }
            catch (Exception ex)
            {
                _Logger.FuncE(ex.Message);
            }
        }

        private void ApplyRotation(Matrox.MatroxImagingLibrary.MIL_ID image, ref Matrox.MatroxImagingLibrary.MIL_ID rotatedImage)
        {
            try
            {
                var sign = -1;   // CW (-), CCW (+)
                // Angle = rotation enum value plus a fine offset; for example, 90 plus an offset
                // of 0.5 gives 90.5 degrees, applied as -90.5 so that positive settings turn
                // clockwise.
                double angle = (int)CamConfig.FlipAndRotation.ImageRotation + CamConfig.FlipAndRotation.ImageRotationOffset;

                Matrox.MatroxImagingLibrary.MIL.MimRotate(image, rotatedImage, angle * sign, // Rotation Angle - In Degrees
                            Matrox.MatroxImagingLibrary.MIL.M_DEFAULT,              // Input X Center Position - Default: Image Buffer X Center
                            Matrox.MatroxImagingLibrary.MIL.M_DEFAULT,              // Input Y Center Position - Default: Image Buffer Y Center
                            Matrox.MatroxImagingLibrary.MIL.M_DEFAULT,              // Output X Center Position - Default: Image Buffer X Center
                            Matrox.MatroxImagingLibrary.MIL.M_DEFAULT,              // Output Y Center Position - Default: Image Buffer Y Center
                            192L);                                                  // Interpolation Mode
            }
            catch (Exception ex)
            {
                _Logger.FuncE(ex.Message);
            }
        }
    }
}
