using Newtonsoft.Json;

namespace SharedOutcoreLibraries
{
    /// <summary>
    /// An icon's rectangle in logical desktop pixels, y growing downward (top is less than bottom).
    /// </summary>
    public struct ItemRect
    {
        public int left;
        public int top;
        public int right;
        public int bottom;

        /// <summary>
        /// The centre as (x, y); the callers name the elements top and left.
        /// </summary>
        [JsonIgnore]
        public (float top, float left) center => ((left + right) * 0.5f, (top + bottom) * 0.5f);
    }
}
