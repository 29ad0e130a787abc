namespace Jalvotor
{
    /// <summary>
    /// RangeSlider with only the upper thumb: the fill runs from Minimum to HigherValue.
    /// </summary>
    public class OneThumbSlider : RangeSlider
    {
        protected override bool HasLowerThumb
        {
            get { return false; }
        }
    }
}
