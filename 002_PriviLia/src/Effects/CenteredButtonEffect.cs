/*
 * Routes to the platform effect registered as Ixranix.CenteredButtonEffect.
 */
using Xamarin.Forms;

namespace PriviLia.Effects
{
    public class CenteredButtonEffect : RoutingEffect
    {
        public CenteredButtonEffect() : base("Ixranix.CenteredButtonEffect")
        {
        }
    }
}
