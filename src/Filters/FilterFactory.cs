/*
 * Singleton that maps a FilteringMethod to a new array of filter instances; ALL puts the
 * probabilistic filter before the blacklist filter.
 */
namespace flooding_simulator.Filters
{
    internal class FilterFactory
    {
        private static readonly FilterFactory instance = new FilterFactory();

        private FilterFactory() { }

        public static FilterFactory Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Each call builds fresh filters, so blacklist state is never shared between arrays; NONE
        /// and any other value give an empty array.
        /// </summary>
        public Filter[] GetFilters(FilteringMethod filteringMethod)
        {
            switch (filteringMethod)
            {
                case FilteringMethod.PROB:
                    return new Filter[] { new ProbabilisticFilter() };
                case FilteringMethod.LIST:
                    return new Filter[] { new BlacklistFilter() };
                case FilteringMethod.ALL:
                    return new Filter[] { new ProbabilisticFilter(), new BlacklistFilter() };
                default:
                    return new Filter[] { };
            }
        }
    }
}
