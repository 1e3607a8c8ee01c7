/*
 * Three-letter month names, Jan as 0 through Dec as 11.
 */
namespace Obrevik.DataServer.Core.Models.Data
{
	public enum ShortMonth
	{
		Jan,
		Feb,
		Mar,
		Apr,
		May,
		Jun,
		Jul,
		Aug,
		Sep,
		Oct,
		Nov,
		Dec
    }
}
