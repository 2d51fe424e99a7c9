using Microsoft.Maui.Controls;

namespace Evvilio.Controls
{
    /// <summary>
    /// Label whose font size is the largest between MinimunSize and MaximunSize that fits its height.
    /// </summary>
    public class CustomLabel : Label
    {
        public static readonly BindableProperty MaximunSizeProperty =
            BindableProperty.Create(propertyName: nameof(MaximunSize), returnType: typeof(double), typeof(CustomLabel));

        public static readonly BindableProperty MinimunSizeProperty =
            BindableProperty.Create(propertyName: nameof(MinimunSize), returnType: typeof(double), typeof(CustomLabel));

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

        private Size fittedSize;

        /// <summary>
        /// Fits the font once for each new size; the trial sizes of the search invalidate the layout,
        /// which then comes back here with the same size.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            if (MaximunSize <= 0 || fittedSize == new Size(width, height))
                return;
            fittedSize = new Size(width, height);
            var min = MinimunSize;
            var max = MaximunSize;
            while (max - min > 1)
            {
                var mid = (min + max) / 2;
                FontSize = mid;
                if (Measure(width, double.PositiveInfinity).Height > height)
                    max = mid;
                else
                    min = mid;
            }
            FontSize = min;
        }
    }
}
