/*
 * Sets up a help screen with one tab, then adds body copy and a single action to its one page.
 */
namespace CyleTix.ModernUI.Screens;

internal sealed class HelpScreen:FeatureTabsScreen
{
 public HelpScreen(CyleTix.ModernUI.Engine.IScanEngine engine):base(engine,"help.title","help.subtitle",["help.tab"])
 {
  var page=Page();
  Copy(page,"help.body",12,170,false);
  Action(page,204,"help.open",()=>{OpenSettings("https://product-site.example");return Task.CompletedTask;},18,260);
  // Called last, after both items are added to the page.
  UpdatePage();
 }
}
