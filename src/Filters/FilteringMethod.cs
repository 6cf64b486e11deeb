/*
 * Selects which filters FilterFactory.GetFilters builds; NONE yields no filters.
 */
namespace flooding_simulator.Filters
{
    internal enum FilteringMethod
    {
        NONE, PROB, LIST, ALL
    }
}
