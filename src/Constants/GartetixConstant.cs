namespace Gartetix.GartetixX.Constants
{
    public static class GartetixConstant
    {
        /// <summary>
        /// Indexes into DateTimeParseFomats.
        /// </summary>
        public enum DateTimeParseFomatsIndex
        {
            DateOnly,
            DateTimeSec
        }

        /// <summary>
        /// Exact formats for DateTimeTools.TryParseDateTime, day first as written in German.
        /// </summary>
        public static readonly string[] DateTimeParseFomats = { "dd.MM.yyyy", "dd.MM.yyyy HH:mm:ss" };
    }
}
