using System;
using System.Drawing.Imaging;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace FlexCel.Render
{
    /// <summary>
    /// Base class for Color quantization.
    /// Inherit from this class and overload QuantizePixel to get a different algorithm.
    /// </summary>
    public abstract class Quantizer
    {
        /// <summary>
        /// Fixed at construction. When true, Quantize skips FirstPass and goes straight to the
        /// palette and SecondPass.
        /// </summary>
        private bool _singlePass;

        /// <summary>
        /// Override this method for quantizing a pixel. Pixel will be given in ARGB format.
        /// </summary>
        /// <param name="pixel">Pixel to Quantize.</param>
        /// <returns>Byte index on the quantized palette for the given pixel.</returns>
        protected abstract byte QuantizePixel(int pixel);

        /// <summary>
        /// Overload this method to return a different palette from the one used as input for this object.
        /// </summary>
        /// <param name="original">The original palette.</param>
        /// <returns>The quantized palette.</returns>
        protected abstract ColorPalette GetPalette(ColorPalette original);

        /// <summary>
        /// Initializes a new Quantizer. All parameters are set to default.
        /// </summary>
        protected Quantizer(bool singlePass)
        {
            this._singlePass = singlePass;
        }

        /// <summary>
        /// Quantize a Source Image to be stored on Result.
        /// </summary>
        /// <param name="Source">Source Image to Quantize. Source has to be on Format32bppPArgb or Format32bppArgb format.</param>
        /// <param name="Result">Result will contain the indexed image. The format of this image is defined by the implementation of your quantizer.</param>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        public void Quantize(Image Source, Bitmap Result)
        {
            // Both 32-bit formats hold one pixel per int, which is all the passes need. A PArgb
            // source hands premultiplied values to QuantizePixel.
            if (Source.PixelFormat != PixelFormat.Format32bppPArgb && Source.PixelFormat != PixelFormat.Format32bppArgb) throw new ArgumentException("Please convert the image to Format32bppPArgb before calling this method");
            // One byte per output pixel, matching the byte index returned by QuantizePixel.
            if (Result.PixelFormat != PixelFormat.Format8bppIndexed) throw new ArgumentException("Result image should be Format8bppIndexed");

            int Height = Source.Height;
            int Width = Source.Width;
            Rectangle Bounds = new Rectangle(0, 0, Width, Height);

            BitmapData sourceData = null;
            // The cast throws before any lock is taken if Source is not a Bitmap.
            Bitmap sourceBitmap = (Bitmap)Source;
            try
            {
                sourceData = sourceBitmap.LockBits(Bounds, ImageLockMode.ReadOnly, Source.PixelFormat);
                // FirstPass must come before GetPalette, so that a multi-pass quantizer can build
                // its palette from what it gathered.
                if (!_singlePass) FirstPass(sourceData, Width, Height);
                // Bitmap.Palette returns a copy, so the new palette takes effect only once it is
                // assigned back. It has to be in place before the pixels are written.
                Result.Palette = GetPalette(Result.Palette);
                SecondPass(sourceData, Result, Width, Height, Bounds);
            }
            finally
            {
                sourceBitmap.UnlockBits(sourceData);
            }
        }

        /// <summary>
        /// Override this to add a first pass on the image. It wont be called if this object has been constructed as single pass.
        /// This pass is usefull for median cut algorithms.
        /// </summary>
        /// <param name="sourceData"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        protected virtual internal void FirstPass(BitmapData sourceData, int width, int height)
        {
            // Offsets are added to a 64-bit base, so the address math holds for large buffers.
            long scan0 = (long)sourceData.Scan0;
            int sourceOffset = 0;
            int sourceRowDiff = sourceData.Stride;

            // Only width ints are read per row. Any padding between the row end and Stride is
            // skipped.
            int[] inrow = new int[width];
            //Go through each pixel in the buffer
            for (int y = 0; y < height; y++)
            {
                int Col = 0;
                // Rows are copied one at a time because they lie Stride bytes apart, which can be
                // more than width * 4.
                Marshal.Copy(new IntPtr(scan0 + sourceOffset), inrow, 0, inrow.Length);
                for (int x = 0; x < width; x++)
                {
                    InitialQuantizePixel(inrow[Col]);
                    Col++;
                }
                sourceOffset += sourceRowDiff;
            }
        }

        /// <summary>
        /// This performs the actual quantizing algorithm.
        /// </summary>
        /// <param name="sourceData"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        protected virtual internal void SecondPass(BitmapData sourceData, Bitmap Result, int width, int height, Rectangle bounds)
        {
            BitmapData outputData = null;
            try
            {
                outputData = Result.LockBits(bounds, ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);

                //Here we cache in local variables references used inside the for loop.
                long scan0 = (long)sourceData.Scan0;
                int sourceOffset = 0;
                int sourceRowDiff = sourceData.Stride;

                long destScan = (long)outputData.Scan0;
                int destOffset = 0;
                int destRowDiff = outputData.Stride;

                // Seeds the cache with the first pixel and its index, so the comparison below is
                // valid from the very first pixel.
                int oldPixel = Marshal.ReadInt32(new IntPtr(scan0), sourceOffset);
                byte quantizedPixel = QuantizePixel(oldPixel);
                int[] inrow = new int[width];
                // Sized to the destination Stride, so each row copy writes the whole row. Padding
                // bytes are never assigned and stay 0.
                byte[] outrow = new byte[destRowDiff];

                //Go through each pixel in the buffer
                for (int y = 0; y < height; y++)
                {
                    int Col = 0;
                    Marshal.Copy(new IntPtr(scan0 + sourceOffset), inrow, 0, inrow.Length);
                    for (int x = 0; x < width; x++)
                    {
                        int pixel = inrow[Col];
                        //When this pixel is equal to the last one processed, the last output value is copied again instead of
                        //calculating it.
                        if (oldPixel != pixel)
                        {
                            quantizedPixel = QuantizePixel(pixel);
                            oldPixel = pixel;
                        }
                        outrow[x] = quantizedPixel;
                        Col++;
                    }
                    Marshal.Copy(outrow, 0, new IntPtr(destScan + destOffset), outrow.Length);
                    sourceOffset += sourceRowDiff;
                    destOffset += destRowDiff;
                }
            }
            finally
            {
                Result.UnlockBits(outputData);
            }
        }

        /// <summary>
        /// Does nothing by default. Multi-pass subclasses override it to collect statistics, and it
        /// is called once per pixel during FirstPass.
        /// </summary>
        protected virtual void InitialQuantizePixel(int pixel)
        {
        }
    }
}
