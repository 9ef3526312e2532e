/*
 * Carries a borrowed DefaultEcoSpace between a cache provider and its callers.
 */
using Eco.MVC;
using Eco.Handles;

namespace AppCompleteGeneric.Controllers
{
    public class ESWrapper : IEcoSpaceCacheWrapper
    {
        public DefaultEcoSpace EcoSpace { get; set; }
    }
}
