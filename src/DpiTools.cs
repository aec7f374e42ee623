namespace Gartetix.GartetixX.Tools
{
    using System.Drawing;
    using System.Windows.Forms;
    using System;

    /// <summary>
    /// Class provides universal methods for handling Dots Per Inch (DPI) values typically used for Graphics, transposition of displayed elements, windows sizing etc.
    /// </summary>
    public static class DpiTools
    {
        private static readonly float _dpiScalingFactor;

        /// <summary>
        /// The factor is read once from the first open form, so at least one form must exist before
        /// DpiTools is first used, and later DPI changes are not picked up.
        /// </summary>
        static DpiTools()
        {
            using (var graphics = Application.OpenForms[0].CreateGraphics())
            {
                // 96 DPI is 100 %, so 144 DPI gives a factor of 1.5.
                _dpiScalingFactor = graphics.DpiX / 96;
            }
        }

        /// <summary>
        /// Gets DpiScaling
        /// <summary>
        /// <returns>returns a float of currenty calculated factor for current display</returns>
        public static float DpiScaling { get { return _dpiScalingFactor; } }

        /// <summary>
        /// Transpose integer according standart DPI value - 96 to currenty calculated factor for current display
        /// <summary>
        /// <param name="aPixel">Value an Integer
        /// <returns>returns an integer of transposed (scaled) integer</returns>
        public static int DpiS(int aPixel)
        {
            // Rounds to the nearest pixel, so 15 at factor 1.25 gives 18.75, which becomes 19.
            return (int)Math.Round(aPixel * _dpiScalingFactor);
        }

        /// <summary>
        /// Transpose float according standart DPI value - 96 to currenty calculated factor for current display
        /// <summary>
        /// <param name="aPixel">Value an Float
        /// <returns>returns an float of transposed (scaled) float</returns>
        public static float DpiS(float aPixel)
        {
            return aPixel * _dpiScalingFactor;
        }

        /// <summary>
        /// Transpose Rectangle according standart DPI value - 96 to currenty calculated factor for current display
        /// <summary>
        /// <param name="aRectangle">Value an Linear Rectangle typically used by e.g. Graphic
        /// <returns>returns transposed (scaled) rectangle</returns>
        public static Rectangle DpiS(Rectangle aRectangle)
        {
            // Each field is rounded separately, so X + Width after scaling can differ by one pixel
            // from the scaled right edge.
            aRectangle.X = DpiS(aRectangle.X);
            aRectangle.Y = DpiS(aRectangle.Y);
            aRectangle.Height = DpiS(aRectangle.Height);
            aRectangle.Width = DpiS(aRectangle.Width);
            return aRectangle;
        }

        /// <summary>
        /// Transpose RectangleF according standart DPI value - 96 to currenty calculated factor for current display
        /// <summary>
        /// <param name="aRectangle">Value an Linear RectangleF typically used by e.g. Graphic
        /// <returns>returns transposed (scaled) rectangle</returns>
        public static RectangleF DpiS(RectangleF aRectangle)
        {
            aRectangle.X = DpiS(aRectangle.X);
            aRectangle.Y = DpiS(aRectangle.Y);
            aRectangle.Height = DpiS(aRectangle.Height);
            aRectangle.Width = DpiS(aRectangle.Width);
            return aRectangle;
        }

        /// <summary>
        /// Transpose Point according standart DPI value - 96 to currenty calculated factor for current display
        /// <summary>
        /// <param name="aPoint">Value an Linear Point typically used by e.g. Graphic
        /// <returns>returns transposed (scaled) Point</returns>
        public static Point DpiS(Point aPoint)
        {
            aPoint.X = DpiS(aPoint.X);
            aPoint.Y = DpiS(aPoint.Y);
            return aPoint;
        }

        /// <summary>
        /// Transpose Size according standart DPI value - 96 to currenty calculated factor for current display
        /// <summary>
        /// <param name="aSize">Value an two dimentional Size (x,y) typically used by e.g. Graphic
        /// <returns>returns transposed (scaled) Size</returns>
        public static Size DpiS(Size aSize)
        {
            aSize.Height = DpiS(aSize.Height);
            aSize.Width = DpiS(aSize.Width);
            return aSize;
        }

        /// <summary>
        /// Maximises window according the correct values for the display on which it is opened
        /// <summary>
        public static void ResizeToScreenMaxIfNeeded(Form aForm)
        {
            var lCurrentScreen = Screen.FromControl(aForm);
            // Keeps a 10 pixel margin within the working area; the form is only made smaller,
            // never larger, and its position is not changed.
            var lMaxWidth = lCurrentScreen.WorkingArea.Width - 10;
            var lMaxHeight = lCurrentScreen.WorkingArea.Height - 10;

            // Calculate the new dimensions
            var lNewWidth = Math.Min(aForm.Width, lMaxWidth);
            var lNewHeight = Math.Min(aForm.Height, lMaxHeight);

            // Resize the form
            aForm.Size = new Size(lNewWidth, lNewHeight);
        }

        /// <summary>
        /// Transpose millimeters according dpi of the printer to the probably correct amout of pixels in the object
        /// <summary>
        /// <param name="aMillimeter">Value a distance in millimeter e.g. used to calculate the size of a picture</param>
        /// <param name="aDpi">Value a digit of the DPI to calculate the values from</param>
        /// <returns>returns an integer of transposed (scaled) millimeters to the right amount of pixel</returns>
        public static float ConvertMillimeterToPixel(float aMillimeter, float aDpi)
        {
            // 25.4 mm per inch, so 10 mm at 300 DPI gives 118.1, rounded to 118; the result is a
            // whole number even though the return type is float.
            return (int)Math.Round(aMillimeter / 25.4 * aDpi);
        }

        /// <summary>
        /// Transpose template value dimentsion to centimeter according it's value in centimeter - 254
        /// <summary>
        /// <remarks>
        /// The template uses 10 times more unsual measuring unit, so one will need the correct value then
        /// </remarks> 
        /// <param name="aPixel">float of a measured distance/size in centimeter</param>
        /// <returns>returns an integer of transposed (scaled) centimeters to the right amount of template measuring unit</returns>
        public static int ConvertTemplatePixelToCentimeter(float aPixel)
        {
            // Works out to aPixel * 0.01 and is then cut toward zero, so 150 gives 1 and 99 gives
            // 0.
            return (int)(aPixel * 25.4 / 254 * 0.1f);
        }
    }
}
