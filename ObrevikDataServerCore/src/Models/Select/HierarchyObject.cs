/*
 * Pairs one member value with a Filter, as listed in a Filter's Include or Exclude.
 */
namespace Obrevik.DataServer.Core.Models.Select
{
    public class HierarchyObject
    {
        public ValueObject Member { get; set; }
        public Filter Filter { get; set; }
    }
}
