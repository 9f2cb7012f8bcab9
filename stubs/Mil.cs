// Stand-in for the Matrox Imaging Library (MIL, namespace Matrox.MatroxImagingLibrary): MIL_ID, the
// constants used, 8-bit single-band image buffers (child buffers share their parent's pixels), flip,
// rotate, text drawing, and a simulated digitizer whose frame n has pixel (x, y) = (x + y + n) mod 256.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Matrox.MatroxImagingLibrary
{
    public struct MIL_ID
    {
        private readonly long _Value;

        public MIL_ID(long value)
        {
            _Value = value;
        }

        public static implicit operator MIL_ID(long value) => new MIL_ID(value);
        public static implicit operator long(MIL_ID id) => id._Value;

        public static bool operator ==(MIL_ID a, MIL_ID b) => a._Value == b._Value;
        public static bool operator !=(MIL_ID a, MIL_ID b) => a._Value != b._Value;

        public override bool Equals(object obj) => obj is MIL_ID m && m._Value == _Value;
        public override int GetHashCode() => _Value.GetHashCode();
        public override string ToString() => _Value.ToString();
    }

    public delegate long MIL_DIG_HOOK_FUNCTION_PTR(long hookType, MIL_ID hookId, IntPtr hookDataPtr);

    public static class MIL
    {
        public static readonly MIL_ID M_NULL = 0;

        public const long M_DEFAULT = 0x10000000;
        public const long M_UNSIGNED = 0x00010000;

        public const long M_FLIP_VERTICAL = 1001;
        public const long M_FLIP_HORIZONTAL = 1002;

        public const long M_SIZE_X = 1101;
        public const long M_SIZE_Y = 1102;
        public const long M_SIZE_BAND = 1103;
        public const long M_SIZE_BIT = 1104;

        public const long M_GRAB_MODE = 1201;
        public const long M_GRAB_TRIGGER_STATE = 1202;
        public const long M_GRAB_TRIGGER_SOURCE = 1203;
        public const long M_GRAB_TIMEOUT = 1204;
        public const long M_EXPOSURE_TIME = 1205;

        public const long M_ENABLE = 1301;
        public const long M_DISABLE = 1302;
        public const long M_SYNCHRONOUS = 1303;
        public const long M_ASYNCHRONOUS = 1304;

        public const long M_GRAB_END = 1401;
        public const long M_START = 1402;
        public const long M_STOP = 1403;

        public const long M_MODIFIED_BUFFER = 0x2000;

        private const int DigSizeX = 640;
        private const int DigSizeY = 480;
        private const int FrameInterval_Ms = 5;

        /// <summary>
        /// A root buffer owns Data; a child points at its root's Data with its own offset.
        /// </summary>
        private class Buf
        {
            public long ParentId;
            public byte[] Data;
            public int Offset;
            public int Stride;
            public int Width;
            public int Height;
        }

        private class Dig
        {
            public long Frame;
            public readonly Dictionary<long, double> Controls = new Dictionary<long, double>();
            public Thread ProcessThread;
            public ManualResetEvent StopEvent;
        }

        private static readonly object _Lock = new object();
        private static long _NextId = 0;
        private static readonly Dictionary<long, Buf> _Bufs = new Dictionary<long, Buf>();
        private static readonly Dictionary<long, Dig> _Digs = new Dictionary<long, Dig>();
        private static readonly Dictionary<long, PointF> _FontScales = new Dictionary<long, PointF>();

        private static long NewId() => Interlocked.Increment(ref _NextId);

        #region System
        /// <summary>
        /// The descriptor and system number are ignored and any call gives a fresh id, whereas MIL
        /// allocates a real system and reports an error for an unknown descriptor.
        /// </summary>
        public static MIL_ID MsysAlloc(string systemDescriptor, long systemNum, long initFlag, ref MIL_ID sysId)
        {
            sysId = NewId();
            return sysId;
        }
        #endregion System

        #region Buffers
        /// <summary>
        /// type and attribute are ignored, so every buffer is 8-bit unsigned, whatever depth MIL
        /// would allocate for the requested type.
        /// </summary>
        public static MIL_ID MbufAlloc2d(MIL_ID sys, long sizeX, long sizeY, long type, long attribute, ref MIL_ID bufId)
        {
            var buf = new Buf { Data = new byte[sizeX * sizeY], Stride = (int)sizeX, Width = (int)sizeX, Height = (int)sizeY };
            lock (_Lock)
            {
                bufId = NewId();
                _Bufs[bufId] = buf;
                return bufId;
            }
        }

        public static MIL_ID MbufChild2d(MIL_ID parent, long offX, long offY, long sizeX, long sizeY, ref MIL_ID childId)
        {
            lock (_Lock)
            {
                var p = GetBuf(parent);

                var child = new Buf
                {
                    ParentId = parent,
                    Data = p.Data,
                    Offset = p.Offset + (int)offY * p.Stride + (int)offX,
                    Stride = p.Stride,
                    Width = (int)sizeX,
                    Height = (int)sizeY,
                };
                childId = NewId();
                _Bufs[childId] = child;
                return childId;
            }
        }

        /// <summary>
        /// Frees the buffer and all its children; an id that is not (or no longer) allocated is ignored.
        /// </summary>
        public static void MbufFree(MIL_ID bufId)
        {
            lock (_Lock)
            {
                if (!_Bufs.Remove(bufId))
                {
                    return;
                }

                foreach (var child in _Bufs.Where(m => m.Value.ParentId == bufId).Select(m => m.Key).ToList())
                {
                    MbufFree(child);
                }
            }
        }

        public static void MbufClear(MIL_ID bufId, double color)
        {
            var value = (byte)Math.Max(0, Math.Min(255, Math.Round(color)));
            lock (_Lock)
            {
                var buf = GetBuf(bufId);
                for (int y = 0; y < buf.Height; y++)
                {
                    for (int x = 0; x < buf.Width; x++)
                    {
                        buf.Data[buf.Offset + y * buf.Stride + x] = value;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the overlapping region (the smaller width by the smaller height) from the top-left.
        /// </summary>
        public static void MbufCopy(MIL_ID srcId, MIL_ID dstId)
        {
            lock (_Lock)
            {
                var src = GetBuf(srcId);
                WritePixels(GetBuf(dstId), ReadPixels(src), src.Width, src.Height);
            }
        }

        public static long MbufInquire(MIL_ID bufId, long inquireType, ref long value)
        {
            lock (_Lock)
            {
                var buf = GetBuf(bufId);
                // An inquiry type not listed leaves value as passed in, where MIL answers many
                // more types.
                switch (inquireType)
                {
                    case M_SIZE_X: value = buf.Width; break;
                    case M_SIZE_Y: value = buf.Height; break;
                    case M_SIZE_BAND: value = 1; break;
                    case M_SIZE_BIT: value = 8; break;
                }
                return value;
            }
        }

        /// <summary>
        /// Writes width * height bytes, row-major.
        /// </summary>
        public static void MbufPut(MIL_ID bufId, byte[] data)
        {
            lock (_Lock)
            {
                var buf = GetBuf(bufId);
                WritePixels(buf, data, buf.Width, buf.Height);
            }
        }

        /// <summary>
        /// Reads width * height bytes, row-major.
        /// </summary>
        public static void MbufGet(MIL_ID bufId, byte[] data)
        {
            lock (_Lock)
            {
                var buf = GetBuf(bufId);
                Array.Copy(ReadPixels(buf), data, buf.Width * buf.Height);
            }
        }

        /// <summary>
        /// Loads a bmp/png/jpg file into a new buffer as 8-bit luminance (0.299 R + 0.587 G + 0.114 B).
        /// </summary>
        public static MIL_ID MbufRestore(string fileName, MIL_ID sys, ref MIL_ID bufId)
        {
            using (var bitmap = new Bitmap(fileName))
            {
                int w = bitmap.Width;
                int h = bitmap.Height;
                var argb = ReadArgb(bitmap);
                var pixels = new byte[w * h];
                for (int i = 0; i < pixels.Length; i++)
                {
                    int r = (argb[i] >> 16) & 0xFF;
                    int g = (argb[i] >> 8) & 0xFF;
                    int b = argb[i] & 0xFF;
                    // A colour file becomes one grey band here, while MIL restores it as a
                    // three-band colour buffer.
                    pixels[i] = (byte)Math.Min(255, (int)(0.299 * r + 0.587 * g + 0.114 * b + 0.5));
                }

                var id = M_NULL;
                MbufAlloc2d(sys, w, h, 8 + M_UNSIGNED, M_DEFAULT, ref id);
                MbufPut(id, pixels);
                bufId = id;
                return bufId;
            }
        }
        #endregion Buffers

        #region Image processing
        /// <summary>
        /// M_FLIP_VERTICAL mirrors rows (top and bottom), M_FLIP_HORIZONTAL mirrors columns; src may be dst.
        /// </summary>
        public static void MimFlip(MIL_ID srcId, MIL_ID dstId, long operation, long opFlag)
        {
            lock (_Lock)
            {
                var src = GetBuf(srcId);
                var dst = GetBuf(dstId);
                int w = src.Width;
                int h = src.Height;
                var pixels = ReadPixels(src);
                var flipped = new byte[w * h];
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        int sx = operation == M_FLIP_HORIZONTAL ? w - 1 - x : x;
                        int sy = operation == M_FLIP_VERTICAL ? h - 1 - y : y;
                        flipped[y * w + x] = pixels[sy * w + sx];
                    }
                }
                WritePixels(dst, flipped, w, h);
            }
        }

        /// <summary>
        /// Rotates src about (srcCenX, srcCenY) into dst about (dstCenX, dstCenY); M_DEFAULT for a centre is
        /// the buffer centre. Degrees, counter-clockwise positive as seen on the image (y down), nearest
        /// neighbour, 0 where the source is left. Multiples of 90 are exact pixel permutations.
        /// </summary>
        public static void MimRotate(MIL_ID srcId, MIL_ID dstId, double angle, double srcCenX, double srcCenY,
            double dstCenX, double dstCenY, long interpolationMode)
        {
            var a = angle % 360.0;
            if (a < 0)
            {
                a += 360.0;
            }
            double cos;
            double sin;
            var quarter = Math.Round(a / 90.0);
            if (Math.Abs(a - quarter * 90.0) < 1e-9)
            {
                var q = (int)quarter % 4;
                cos = q == 0 ? 1 : q == 2 ? -1 : 0;
                sin = q == 1 ? 1 : q == 3 ? -1 : 0;
            }
            else
            {
                cos = Math.Cos(a * Math.PI / 180.0);
                sin = Math.Sin(a * Math.PI / 180.0);
            }

            lock (_Lock)
            {
                var src = GetBuf(srcId);
                var dst = GetBuf(dstId);
                var pixels = ReadPixels(src);
                double scx = srcCenX == M_DEFAULT ? (src.Width - 1) / 2.0 : srcCenX;
                double scy = srcCenY == M_DEFAULT ? (src.Height - 1) / 2.0 : srcCenY;
                double dcx = dstCenX == M_DEFAULT ? (dst.Width - 1) / 2.0 : dstCenX;
                double dcy = dstCenY == M_DEFAULT ? (dst.Height - 1) / 2.0 : dstCenY;

                // Forward map (y down, counter-clockwise): u' = u cos + v sin, v' = -u sin + v cos,
                // so each destination pixel reads the source at the inverse rotation.
                var rotated = new byte[dst.Width * dst.Height];
                for (int y = 0; y < dst.Height; y++)
                {
                    for (int x = 0; x < dst.Width; x++)
                    {
                        double u = x - dcx;
                        double v = y - dcy;
                        // Nearest neighbour is always used and interpolationMode is ignored, while
                        // MIL applies the requested mode, such as bilinear.
                        int sx = (int)Math.Floor(scx + u * cos - v * sin + 0.5);
                        int sy = (int)Math.Floor(scy + u * sin + v * cos + 0.5);
                        if (sx >= 0 && sx < src.Width && sy >= 0 && sy < src.Height)
                        {
                            rotated[y * dst.Width + x] = pixels[sy * src.Width + sx];
                        }
                    }
                }
                WritePixels(dst, rotated, dst.Width, dst.Height);
            }
        }
        #endregion Image processing

        #region Graphics
        public static void MgraFontScale(MIL_ID graContext, double x, double y)
        {
            lock (_Lock)
            {
                _FontScales[graContext] = new PointF((float)x, (float)y);
            }
        }

        /// <summary>
        /// Draws the text in white (255) with its top-left at (x, y), in a 12 px font times the font scale.
        /// </summary>
        public static void MgraText(MIL_ID graContext, MIL_ID imageId, double x, double y, string text)
        {
            PointF scale;
            lock (_Lock)
            {
                if (!_FontScales.TryGetValue(graContext, out scale))
                {
                    scale = new PointF(1, 1);
                }
            }
            if (string.IsNullOrEmpty(text) || scale.X <= 0 || scale.Y <= 0)
            {
                return;
            }

            // The font and the white colour are fixed in this stub, where MIL draws with the
            // graphics context's font and colour.
            using (var font = new Font(FontFamily.GenericMonospace, 12, GraphicsUnit.Pixel))
            {
                SizeF size;
                using (var probe = new Bitmap(1, 1))
                using (var g = Graphics.FromImage(probe))
                {
                    size = g.MeasureString(text, font);
                }

                int w = (int)Math.Ceiling(size.Width * scale.X) + 2;
                int h = (int)Math.Ceiling(size.Height * scale.Y) + 2;
                using (var bitmap = new Bitmap(w, h, PixelFormat.Format32bppArgb))
                {
                    using (var g = Graphics.FromImage(bitmap))
                    {
                        g.Clear(Color.Black);
                        g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
                        g.ScaleTransform(scale.X, scale.Y);
                        g.DrawString(text, font, Brushes.White, 0, 0);
                    }

                    var argb = ReadArgb(bitmap);
                    int ox = (int)Math.Round(x);
                    int oy = (int)Math.Round(y);
                    lock (_Lock)
                    {
                        var buf = GetBuf(imageId);
                        for (int row = 0; row < h; row++)
                        {
                            for (int col = 0; col < w; col++)
                            {
                                int bx = ox + col;
                                int by = oy + row;
                                if ((argb[row * w + col] & 0xFFFFFF) != 0 && bx >= 0 && bx < buf.Width && by >= 0 && by < buf.Height)
                                {
                                    buf.Data[buf.Offset + by * buf.Stride + bx] = 255;
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion Graphics

        #region Digitizer
        public static MIL_ID MdigAlloc(MIL_ID sys, long devNum, string dataFormat, long initFlag, ref MIL_ID digId)
        {
            lock (_Lock)
            {
                digId = NewId();
                _Digs[digId] = new Dig();
                return digId;
            }
        }

        public static void MdigFree(MIL_ID digId)
        {
            StopProcess(digId);
            lock (_Lock)
            {
                _Digs.Remove(digId);
            }
        }

        /// <summary>
        /// 640 x 480, 1 band, 8 bits; any other type gives the last value set with MdigControl (0 if never set).
        /// </summary>
        public static long MdigInquire(MIL_ID digId, long inquireType, ref long value)
        {
            lock (_Lock)
            {
                var dig = GetDig(digId);
                switch (inquireType)
                {
                    // The size is fixed here, whereas MIL reports the format of the camera the
                    // digitizer was allocated for.
                    case M_SIZE_X: value = DigSizeX; break;
                    case M_SIZE_Y: value = DigSizeY; break;
                    case M_SIZE_BAND: value = 1; break;
                    case M_SIZE_BIT: value = 8; break;
                    default: value = dig.Controls.TryGetValue(inquireType, out var v) ? (long)v : 0; break;
                }
                return value;
            }
        }

        /// <summary>
        /// Controls are only stored for MdigInquire; exposure, trigger and time-out settings change
        /// nothing about the frames, unlike on a real digitizer.
        /// </summary>
        public static void MdigControl(MIL_ID digId, long controlType, double value)
        {
            lock (_Lock)
            {
                GetDig(digId).Controls[controlType] = value;
            }
        }

        /// <summary>
        /// Writes the digitizer's next frame into dst (over the overlapping region); done synchronously.
        /// </summary>
        public static void MdigGrab(MIL_ID digId, MIL_ID dstId)
        {
            lock (_Lock)
            {
                WriteFrame(GetDig(digId), GetBuf(dstId));
            }
        }

        /// <summary>
        /// Grabs are done synchronously, so the last grab is always over when this is called.
        /// </summary>
        public static void MdigGrabWait(MIL_ID digId, long flag)
        {
            lock (_Lock)
            {
                GetDig(digId);
            }
        }

        /// <summary>
        /// M_START delivers frames every 5 ms into the buffers round-robin on a background thread, calling
        /// hook(M_MODIFIED_BUFFER, digId, hookDataPtr) after each; M_STOP stops it and waits for it to end.
        /// </summary>
        public static void MdigProcess(MIL_ID digId, MIL_ID[] bufArray, long bufCount, long operation, long opFlag,
            MIL_DIG_HOOK_FUNCTION_PTR hook, IntPtr hookDataPtr)
        {
            // Any operation other than M_STOP, M_SEQUENCE included, starts endless processing
            // here, and opFlag is ignored.
            if (operation == M_STOP)
            {
                StopProcess(digId);
                return;
            }

            lock (_Lock)
            {
                var dig = GetDig(digId);
                var stop = new ManualResetEvent(false);
                dig.StopEvent = stop;
                dig.ProcessThread = new Thread(() =>
                {
                    for (long index = 0; !stop.WaitOne(FrameInterval_Ms); index = (index + 1) % bufCount)
                    {
                        lock (_Lock)
                        {
                            if (!_Bufs.TryGetValue(bufArray[index], out var buf))
                            {
                                continue;
                            }
                            WriteFrame(dig, buf);
                        }
                        hook(M_MODIFIED_BUFFER, digId, hookDataPtr);
                    }
                })
                { IsBackground = true };
                dig.ProcessThread.Start();
            }
        }

        private static void StopProcess(MIL_ID digId)
        {
            Thread thread;
            lock (_Lock)
            {
                var dig = GetDig(digId);
                thread = dig.ProcessThread;
                dig.ProcessThread = null;
                dig.StopEvent?.Set();
            }
            thread?.Join();
        }

        private static void WriteFrame(Dig dig, Buf buf)
        {
            var n = dig.Frame++;
            int w = Math.Min(DigSizeX, buf.Width);
            int h = Math.Min(DigSizeY, buf.Height);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    buf.Data[buf.Offset + y * buf.Stride + x] = (byte)((x + y + n) % 256);
                }
            }
        }
        #endregion Digitizer

        /// <summary>
        /// For MilCommon (same assembly): whether the id is an allocated buffer.
        /// </summary>
        internal static bool IsBuffer(MIL_ID bufId)
        {
            lock (_Lock)
            {
                return _Bufs.ContainsKey(bufId);
            }
        }

        /// <summary>
        /// The bitmap's pixels as 32-bit ARGB, row-major.
        /// </summary>
        private static int[] ReadArgb(Bitmap bitmap)
        {
            int w = bitmap.Width;
            int h = bitmap.Height;
            var argb = new int[w * h];
            var bits = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < h; y++)
            {
                Marshal.Copy(bits.Scan0 + y * bits.Stride, argb, y * w, w);
            }
            bitmap.UnlockBits(bits);
            return argb;
        }

        private static Buf GetBuf(MIL_ID bufId)
        {
            if (!_Bufs.TryGetValue(bufId, out var buf))
            {
                throw new ArgumentException($"MIL buffer {bufId} is not allocated.");
            }
            return buf;
        }

        private static Dig GetDig(MIL_ID digId)
        {
            if (!_Digs.TryGetValue(digId, out var dig))
            {
                throw new ArgumentException($"MIL digitizer {digId} is not allocated.");
            }
            return dig;
        }

        private static byte[] ReadPixels(Buf buf)
        {
            var pixels = new byte[buf.Width * buf.Height];
            for (int y = 0; y < buf.Height; y++)
            {
                Array.Copy(buf.Data, buf.Offset + y * buf.Stride, pixels, y * buf.Width, buf.Width);
            }
            return pixels;
        }

        /// <summary>
        /// Writes a width x height row-major image into buf over the overlapping region.
        /// </summary>
        private static void WritePixels(Buf buf, byte[] pixels, int width, int height)
        {
            int w = Math.Min(width, buf.Width);
            int h = Math.Min(height, buf.Height);
            for (int y = 0; y < h; y++)
            {
                Array.Copy(pixels, y * width, buf.Data, buf.Offset + y * buf.Stride, w);
            }
        }
    }
}
