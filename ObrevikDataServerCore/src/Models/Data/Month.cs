/*
 * Full month names, numbered implicitly from January as 0 to December as 11.
 */
namespace Obrevik.DataServer.Core.Models.Data
{
	public enum Month
	{
        January,
        February,
        March,
        April,
        May,
        June,
        July,
        August,
        September,
        October,
        November,
        December
    }
}
