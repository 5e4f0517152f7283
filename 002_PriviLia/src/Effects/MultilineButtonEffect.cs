/*
 * Routes to the platform effect registered as Ixranix.MultilineButtonEffect.
 */
using Xamarin.Forms;

namespace PriviLia.Effects
{
    public class MultilineButtonEffect : RoutingEffect
    {
        public MultilineButtonEffect() : base("Ixranix.MultilineButtonEffect")
        {
        }
    }
}
