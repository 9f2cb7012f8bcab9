/*
 * Applies the flip and rotation configured in CamConfig to a MIL source buffer, writing the result
 * into a caller-supplied output buffer. With neither enabled it copies the source unchanged.
 * Exceptions are logged and swallowed, so a failing step leaves the output as it was.
 */
using Aurora.Api;
using Matrox.MatroxImagingLibrary;
using MilCommon;
using System;
using VisionCommon;

namespace MilCamera
{
    public class MilImgFlipAndRotationTool : ImgToolBase
    {
        private Logger _Logger;

        public MilImgFlipAndRotationTool(eCamId camId, CamConfig camConfig) : base(camId, camConfig)
        {
            _Logger = new Logger($"MilImgFlipAndRotationTool[{camId}]");
        }

        public void FlipAndRotation(MIL_ID srcImage, ref MIL_ID filteredImage)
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
                    // When both are enabled, the source buffer is both input and output of the
                    // flip, so the caller's buffer itself ends up flipped before being rotated
                    // into the output.
                    ApplyFlip(srcImage, ref srcImage);
                    ApplyRotation(srcImage, ref filteredImage);
                }
                else
                {
                    MilEnvironment.CopyImage(srcImage, filteredImage);
                }
            }
            catch (Exception ex)
            {
                _Logger.FuncE(ex.Message);
            }
        }

        private void ApplyFlip(MIL_ID image, ref MIL_ID flippedImage)
        {
            try
            {
                // Updown selects a vertical flip; every other setting selects a horizontal flip.
                var flipType = CamConfig.FlipAndRotation.ImageFlip.Equals(eImageFlip.Updown) ?
                                                MIL.M_FLIP_VERTICAL : MIL.M_FLIP_HORIZONTAL;

                MIL.MimFlip(image, flippedImage, flipType, MIL.M_DEFAULT);
            }
            catch (Exception ex)
            {
                _Logger.FuncE(ex.Message);
            }
        }

        private void ApplyRotation(MIL_ID image, ref MIL_ID rotatedImage)
        {
            try
            {
                var sign = -1;   // CW (-), CCW (+)
                // The angle is the rotation enum's integer value plus the offset; an integer value
                // of 90 with an offset of 2 gives 92, passed to MimRotate as -92 degrees.
                double angle = (int)CamConfig.FlipAndRotation.ImageRotation + CamConfig.FlipAndRotation.ImageRotationOffset;

                MIL.MimRotate(image, rotatedImage, angle * sign, // Rotation Angle - In Degrees
                            MIL.M_DEFAULT,                                          // Input X Center Position - Default: Image Buffer X Center
                            MIL.M_DEFAULT,                                          // Input Y Center Position - Default: Image Buffer Y Center
                            MIL.M_DEFAULT,                                          // Output X Center Position - Default: Image Buffer X Center
                            MIL.M_DEFAULT,                                          // Output Y Center Position - Default: Image Buffer Y Center
                            192L);                                                  // Interpolation Mode
            }
            catch (Exception ex)
            {
                _Logger.FuncE(ex.Message);
            }
        }
    }
}
