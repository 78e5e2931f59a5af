/*
 * Builds a screen with a localized header, a pill tab bar and one page panel per tab, and shows
 * only the page whose index matches the selected tab. Subclasses create pages with Page() in tab
 * order and fill them through the layout helpers, which share the 18-pixel side margins and the
 * ContentWidth grid. Each tab change resets the scroll position and calls UpdatePage, which sizes
 * the visible page to its lowest visible child and pushes that height into the scrollable content
 * or, when embedded, into the screen's own Height. CompactUtilityPages later rearranges pages
 * built with Hero and Metrics, so it depends on the hero card being each page's first control.
 */
namespace CyleTix.ModernUI.Screens;

internal class FeatureTabsScreen : ScreenBase
{
    protected readonly CyleTix.ModernUI.Controls.PillTabBar Tabs=new();
    protected readonly System.Windows.Forms.Panel Pages=new();
    protected readonly System.Collections.Generic.List<System.Windows.Forms.Panel> TabPages=new();
    /// <summary>
    /// Vertical offset of Pages inside Body, added to the page height in UpdatePage: header bottom
    /// plus 56 (44 tab bar plus 12 gap) normally, 56 with only the tab bar embedded, 0 for a lone
    /// page.
    /// </summary>
    protected int PageY;
    private bool _embedded;
    /// <summary>
    /// In embedded mode the scroll size is cleared after the base call, so the screen does not
    /// scroll itself and its hosting container scrolls instead.
    /// </summary>
    protected void SetContentHeight(int height)
    {
        base.SetContentHeight(height);
        if(_embedded)
        {
            AutoScrollMinSize=System.Drawing.Size.Empty;
            AutoScroll=false;
        }
    }
    protected static string T(string key)=>CyleTix.ModernUI.Localization.L.T(key);
    public void SelectTab(int index)=>Tabs.SelectedIndex=index;
    /// <summary>
    /// Embeds one page alone, hiding the header and tab bar, so the screen's height becomes that
    /// page's height plus 16.
    /// </summary>
    public void ShowOnlyPage(int index)
    {
        _embedded=true;
        _embeddedLayout=true;
        Dock=System.Windows.Forms.DockStyle.None;
        SelectTab(index);
        foreach(System.Windows.Forms.Control child in Body.Controls)
            if(child!=Pages)child.Visible=false;
        Body.Location=System.Drawing.Point.Empty;
        Pages.Location=System.Drawing.Point.Empty;
        RememberPlacement(Pages);
        PageY=0;
        UpdatePage();
    }
    /// <summary>
    /// Like ShowOnlyPage but keeps the tab bar at the top, with pages 56 pixels below it.
    /// </summary>
    public void ShowEmbeddedPages()
    {
        _embedded=true;
        _embeddedLayout=true;
        Dock=System.Windows.Forms.DockStyle.None;
        foreach(System.Windows.Forms.Control child in Body.Controls)
            if(child!=Pages&&child!=Tabs)child.Visible=false;
        Body.Location=System.Drawing.Point.Empty;
        Tabs.Location=System.Drawing.Point.Empty;
        Pages.Location=new System.Drawing.Point(0,56);
        RememberPlacement(Pages,Tabs);
        PageY=56;
        UpdatePage();
    }
    protected FeatureTabsScreen(CyleTix.ModernUI.Engine.IScanEngine engine,string title,string subtitle,params string[] tabs):base(engine)
    {
        var y=AddHeader(T(title),T(subtitle));
        Tabs.Location=new System.Drawing.Point(0,y);Tabs.Size=new System.Drawing.Size(ContentWidth,44);
        Tabs.SetTabs(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(tabs,T)));Body.Controls.Add(Tabs);
        PageY=y+56;Pages.Location=new System.Drawing.Point(0,PageY);Pages.Size=new System.Drawing.Size(ContentWidth,640);Body.Controls.Add(Pages);
        // Scrolling back to the top first means a newly chosen page is not shown at the previous
        // page's scroll offset.
        Tabs.SelectedIndexChanged+=(_,_)=>{AutoScrollPosition=System.Drawing.Point.Empty;UpdatePage();};
    }
    /// <summary>
    /// Page index follows creation order and must match the tab order. Only the first page starts
    /// visible, and UpdatePage then sets visibility from SelectedIndex.
    /// </summary>
    protected System.Windows.Forms.Panel Page(){var p=new System.Windows.Forms.Panel{Size=new System.Drawing.Size(ContentWidth,640),BackColor=Theme.AppBackground,Visible=TabPages.Count==0};TabPages.Add(p);Pages.Controls.Add(p);return p;}
    public event System.Action? PageLayoutChanged;
    protected void UpdatePage()
    {
        // Visibility is reset before the range check, so an out-of-range index such as -1 leaves
        // every page hidden and skips the resizing.
        for(var i=0;i<TabPages.Count;i++)TabPages[i].Visible=i==Tabs.SelectedIndex;
        if(Tabs.SelectedIndex<0||Tabs.SelectedIndex>=TabPages.Count)return;
        var p=TabPages[Tabs.SelectedIndex];
        // Height is the lowest visible child's Bottom plus 16, never below 400. An empty page
        // falls back to 400, and child bottoms of 300 and 520 give 536.
        p.Height=System.Math.Max(400,
            System.Linq.Enumerable.Max(
                System.Linq.Enumerable.DefaultIfEmpty(
                    System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.Where(System.Linq.Enumerable.Cast<System.Windows.Forms.Control>(p.Controls),ResponsiveLayout.IsSelfVisible),
                        static c=>c.Bottom+16),400)));
        // Content height adds PageY and a 16 bottom margin: with PageY 120 and a 536 page this
        // gives 672.
        Pages.Height=p.Height;SetContentHeight(PageY+Pages.Height+16);
        if(_embedded)Height=PageY+Pages.Height+16;
        // Raised on every relayout so a host embedding this screen can resize around its new
        // Height.
        PageLayoutChanged?.Invoke();
        QueueReflow();
    }
    /// <summary>
    /// Height is raised to at least the font height plus 8, so a smaller requested height cannot
    /// clip the text.
    /// </summary>
    protected System.Windows.Forms.Label Copy(System.Windows.Forms.Panel p,string key,int y,int height=64,bool heading=false){var l=MakeLabel(T(key),heading?Theme.Heading(13,System.Drawing.FontStyle.Bold):Theme.Body(10),heading?Theme.TextDark:Theme.TextMuted,18,y,ContentWidth-36);l.Height=System.Math.Max(height,l.Font.Height+8);p.Controls.Add(l);return l;}
    protected LuxuryFindingList Output(System.Windows.Forms.Panel p,int y,int height=220){var list=new LuxuryFindingList{Location=new System.Drawing.Point(0,y),Size=new System.Drawing.Size(ContentWidth,height)};p.Controls.Add(list);return list;}
    protected void Hero(System.Windows.Forms.Panel p,string title,string subtitle)
    {
        var card=MakeCard(0,0,ContentWidth,120,Theme.HeroNavy);
        var t=MakeLabel(T(title),Theme.Display(18,System.Drawing.FontStyle.Bold),System.Drawing.Color.White,22,18,ContentWidth-44);t.Height=52;t.AutoEllipsis=true;card.Controls.Add(t);
        var s=MakeLabel(T(subtitle),Theme.Body(10),Theme.TextOnDarkDim,22,76,ContentWidth-44);s.Height=32;card.Controls.Add(s);p.Controls.Add(card);
    }
    protected System.Windows.Forms.Label[] Metrics(System.Windows.Forms.Panel p,int y,params (string value,string key)[] values)
    {
        // Cards share the width minus 12-pixel gaps. The last card takes whatever integer division
        // leaves: with ContentWidth 1000 and three values, w is 325, and the third card starts at
        // 674 and is 326 wide. The value label is added first and the key label second, and cards
        // are 104 high, which CompactUtilityPages and CompactMetrics rely on.
        var w=(ContentWidth-(values.Length-1)*12)/values.Length;return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(values,(v,i)=>{var card=MakeCard(i*(w+12),y,i==values.Length-1?ContentWidth-i*(w+12):w,104);var s=MakeLabel(v.value,Theme.Display(20,System.Drawing.FontStyle.Bold),Theme.Primary,16,12,w-32);s.Height=System.Math.Max(48,s.Font.Height+10);s.AutoEllipsis=true;card.Controls.Add(s);var k=MakeLabel(T(v.key),Theme.Body(10),Theme.TextMuted,16,64,w-32);k.Height=34;card.Controls.Add(k);p.Controls.Add(card);return s;}));
    }
    protected System.Windows.Forms.TextBox Input(System.Windows.Forms.Panel p,int y,string key,bool secret=false)
    {var t=new System.Windows.Forms.TextBox{PlaceholderText=T(key),Location=new System.Drawing.Point(18,y),Size=new System.Drawing.Size(System.Math.Min(ContentWidth-36,540),32),Font=Theme.Body(11),UseSystemPasswordChar=secret};p.Controls.Add(t);return t;}
    protected CyleTix.ModernUI.Controls.FlatButton Action(System.Windows.Forms.Panel p,int y,string key,System.Func<System.Threading.Tasks.Task> action,int x=18,int width=260)
    {
        var b=new CyleTix.ModernUI.Controls.FlatButton{Text=T(key),Location=new System.Drawing.Point(x,y),Size=new System.Drawing.Size(System.Math.Min(width,ContentWidth-x-18),42),Font=Theme.Body(10,System.Drawing.FontStyle.Bold)};
        // The button stays disabled while the task runs, so repeated clicks cannot start it again.
        // An UnauthorizedAccessException gets the PIN message and any other exception gets a
        // generic one, with only the exception type name logged. The button is re-enabled unless
        // it was disposed during the await.
        b.Click+=async(_,_)=>{b.Enabled=false;try{await action();}catch(System.Exception ex){System.Windows.Forms.MessageBox.Show(FindForm(),ex is System.UnauthorizedAccessException?T("family.pin.required"):T("tools.operation.failed"),T("tools.action.title"),System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Warning);CyleTix.ModernUI.Engine.ActivityLogProvider.Log("Info","Utilities","Requested action failed",ex.GetType().Name);}finally{if(!b.IsDisposed)b.Enabled=true;}};p.Controls.Add(b);return b;
    }

    protected System.Windows.Forms.FlowLayoutPanel Toolbar(System.Windows.Forms.Panel page,int y,params System.Windows.Forms.Control[] controls)
    {
        // A MaximumSize height of 0 leaves height unbounded, so the panel wraps at ContentWidth
        // and grows downward as rows are added.
        var flow=new System.Windows.Forms.FlowLayoutPanel
        {
            Name="CompactActionToolbar",
            Location=new System.Drawing.Point(0,y),
            Width=ContentWidth,
            MaximumSize=new System.Drawing.Size(ContentWidth,0),
            AutoSize=true,
            AutoSizeMode=System.Windows.Forms.AutoSizeMode.GrowAndShrink,
            WrapContents=true,
            Margin=System.Windows.Forms.Padding.Empty
        };
        foreach(var control in controls)
        {
            // Each control is detached from the page first, since it is usually already placed
            // there by Action.
            page.Controls.Remove(control);
            control.Margin=new System.Windows.Forms.Padding(0,0,8,6);
            flow.Controls.Add(control);
        }
        page.Controls.Add(flow);
        ResponsiveLayout.FitToolbar(flow,ContentWidth);
        // Forcing layout here makes the returned panel's Bottom reflect its wrapped height, which
        // CompactUtilityPages reads immediately.
        flow.PerformLayout();
        return flow;
    }

    /// <summary>
    /// Assumes the page's first control is a Hero card whose children are the title label and then
    /// the subtitle label, and shrinks it from 120 to 90.
    /// </summary>
    protected void CompactHero(System.Windows.Forms.Panel page)
    {
        var card=page.Controls[0];
        card.Height=90;
        card.Controls[0].Top=10;card.Controls[0].Height=40;
        card.Controls[1].Top=50;card.Controls[1].Height=34;
        card.Controls[1].Font=Theme.Body(9);
    }

    protected void CompactMetrics(System.Windows.Forms.Label[] metrics)
    {
        foreach(var metric in metrics)
        {
            var parent=metric.Parent!;
            // 102 places the row 12 below the compacted 90-pixel hero. The second child of each
            // card is the key label from Metrics.
            parent.Top=102;
            parent.Height=80;
            metric.Top=5;metric.Height=38;
            metric.Font=Theme.Display(16,System.Drawing.FontStyle.Bold);
            parent.Controls[1].Top=43;parent.Controls[1].Height=34;
            parent.Controls[1].Font=Theme.Body(8.5f);
        }
    }

    protected void CompactUtilityPages()
    {
        foreach(var page in TabPages)
        {
            // Skips pages with no controls, since CompactHero indexes Controls[0] directly.
            if(page.Controls.Count==0)continue;
            CompactHero(page);
            // Metric cards are recognised as Cards below the top with the 104 height Metrics gives
            // them, which excludes the 120-high hero card at Top 0.
            var metrics=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Where(System.Linq.Enumerable.OfType<CyleTix.ModernUI.Controls.Card>(page.Controls),
                    static c=>c.Top>0 && c.Height==104),
                static c=>c.Left));
            if(metrics.Length>0)CompactMetrics(System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(metrics,static c=>System.Linq.Enumerable.First(
                    System.Linq.Enumerable.OfType<System.Windows.Forms.Label>(c.Controls)))));
            // 194 is 102 plus the 80-pixel metric row plus a 12 gap, and 102 is the compact hero
            // height plus 12.
            int y=metrics.Length>0?194:102;
            var buttons=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.ThenBy(
                System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.OfType<CyleTix.ModernUI.Controls.FlatButton>(page.Controls),static c=>c.Top),
                static c=>c.Left));
            var lists=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.OfType<LuxuryFindingList>(page.Controls),static c=>c.Top));
            // Controls that are not the hero, metrics, buttons, lists or existing toolbars are
            // grouped into rows by equal Top and restacked from y. For example, a row at y 194
            // with heights 64 and 32 ends at 258, so the next row starts at 270.
            foreach(var row in System.Linq.Enumerable.ToArray(System.Linq.Enumerable.GroupBy(
                System.Linq.Enumerable.ToArray(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(
                    System.Linq.Enumerable.Where(System.Linq.Enumerable.Cast<System.Windows.Forms.Control>(page.Controls),c=>c!=page.Controls[0]&&
                        System.Array.IndexOf<System.Windows.Forms.Control>(metrics,c)<0&&
                        System.Array.IndexOf<System.Windows.Forms.Control>(buttons,c)<0&&
                        System.Array.IndexOf<System.Windows.Forms.Control>(lists,c)<0&&
                        !(c is System.Windows.Forms.FlowLayoutPanel)),c=>c.Top),c=>c.Left)),c=>c.Top)))
            {
                int rowBottom=y;
                foreach(var control in row){control.Top=y;rowBottom=System.Math.Max(rowBottom,control.Bottom);}
                y=rowBottom+12;
            }
            // Buttons are gathered into one wrapping toolbar below the other controls, and finding
            // lists are stacked last, 12 apart.
            if(buttons.Length>0){y=Toolbar(page,y,buttons).Bottom+12;}
            foreach(var list in lists){list.Top=y;y=list.Bottom+12;}
        }
    }
    /// <summary>
    /// No is the default button, so pressing Enter declines the action.
    /// </summary>
    protected bool Confirm(string key)=>System.Windows.Forms.MessageBox.Show(FindForm(),T(key),T("tools.action.title"),System.Windows.Forms.MessageBoxButtons.YesNo,System.Windows.Forms.MessageBoxIcon.Warning,System.Windows.Forms.MessageBoxDefaultButton.Button2)==System.Windows.Forms.DialogResult.Yes;
    /// <summary>
    /// Shell execution lets the system open the URI with its registered handler.
    /// </summary>
    protected static void OpenSettings(string uri)=>System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri){UseShellExecute=true});
}
