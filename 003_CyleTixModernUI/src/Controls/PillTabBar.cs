/*
 * Declares a TabStrip subclass whose empty constructor adds no behaviour.
 */
namespace CyleTix.ModernUI.Controls;

internal sealed class PillTabBar : TabStrip
{
    public PillTabBar()
    {
    }
}
