/*
 * An Image that sizes itself as a square. After each allocation it did not request itself, it
 * binary-searches between MinimunSize and MaximunSize for the largest side whose measured height
 * still fits the current Height. Each probe writes the candidate side into the width and height
 * requests and then measures, so the requests change during the search and end at the chosen side.
 */
using Microsoft.Maui.Controls;

namespace Evvilio.Controls
{
    public class CustomImage : Image
    {
        #region MaximunSize
        public static readonly BindableProperty MaximunSizeProperty =
            BindableProperty.Create(propertyName: nameof(MaximunSize), returnType: typeof(double), typeof(CustomImage));
        #endregion

        #region MinimunSize
        public static readonly BindableProperty MinimunSizeProperty =
            BindableProperty.Create(propertyName: nameof(MinimunSize), returnType: typeof(double), typeof(CustomImage));
        #endregion

        public double MaximunSize
        {
            get { return (double)GetValue(MaximunSizeProperty); }
            set { SetValue(MaximunSizeProperty, value); }
        }

        public double MinimunSize
        {
            get { return (double)GetValue(MinimunSizeProperty); }
            set { SetValue(MinimunSizeProperty, value); }
        }

        public CustomImage()
        {
        }

        public void AutoSize()
        {
            var min = MinimunSize;
            var ret = TextHeightForFontSize(min);
            var max = MaximunSize;
            ret = TextHeightForFontSize(max);
            // Each pass halves the gap. For example, with MinimunSize 10 and MaximunSize 100 the
            // first probe is 55, and the loop stops once the gap is 1 or less.
            while (max - min > 1)
            {
                var mid = (min + max) / 2;
                var height = TextHeightForFontSize(mid);
                // A probe taller than the allocated Height lowers the upper bound, and a fitting
                // probe raises the lower bound, so min is either the starting minimum or a size
                // that fitted.
                if (height > this.Height)
                    max = mid;
                else
                    min = mid;
            }
            // The lower bound is applied so the result stays on the fitting side; if the gap
            // starts at 1 or less, MinimunSize is used as it is.
            this.WidthRequest = min;
            this.HeightRequest = min;
        }

        private double TextHeightForFontSize(double size)
        {
            this.WidthRequest = size;
            this.HeightRequest = size;
            // Measures against the current Width with unbounded height and returns the requested
            // height, right after the requests were set to the candidate size.
            return this.OnMeasure(this.Width, double.PositiveInfinity).Request.Height;
        }

        /// <summary>
        /// The size that AutoSize requested comes back as the next allocation; sizing again then would
        /// start another layout pass, so it runs only for a size it did not request itself.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            if (width != WidthRequest || height != HeightRequest)
                AutoSize();
        }
    }
}
