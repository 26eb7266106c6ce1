// Stand-in for the maker's common library, which can't be had here.
namespace GALREVAN.Framework.Common
{
    public class DateTimeConverter(TimeZoneInfo timeZoneInfo)
    {
        /// <summary>
        /// The current time in the configured zone, converted to UTC.
        /// </summary>
        public DateTime ConvertNowToUtc()
        {
            var now = TimeZoneInfo.ConvertTime(DateTime.UtcNow, timeZoneInfo);
            return TimeZoneInfo.ConvertTimeToUtc(now, timeZoneInfo);
        }
    }
}
