namespace VelveVio;

/// <summary>
/// The launcher's colours and icon. The icon is a plain placeholder shipped as Teltedor.ico.
/// </summary>
internal static class Brand{
public static readonly Color Background=Color.FromArgb(13,14,24),Muted=Color.FromArgb(160,162,184),Lime=Color.FromArgb(190,242,100),Purple=Color.FromArgb(139,45,90);
public static Icon Icon(){using var s=typeof(Brand).Assembly.GetManifestResourceStream("Teltedor.ico")!;return new Icon(s);}
}
/// <summary>
/// The top of the window: the product name and a lime rule on the window's background.
/// </summary>
internal sealed class BrandHeader:Control{
public BrandHeader(){DoubleBuffered=true;BackColor=Brand.Background;}
protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);using var title=new Font("Segoe UI",34,FontStyle.Bold);TextRenderer.DrawText(e.Graphics,"Teltedor",title,new Point(36,70),Color.White);using var rule=new SolidBrush(Brand.Lime);e.Graphics.FillRectangle(rule,40,150,96,4);}
}
/// <summary>
/// The thin progress bar: a lime share of the track for a percentage, or a purple band across it
/// while waiting.
/// </summary>
internal sealed class BrandProgress:Control{
int value;bool waiting;
public BrandProgress(){DoubleBuffered=true;BackColor=Color.FromArgb(36,38,56);}
public void Set(int value,bool waiting){this.value=Math.Clamp(value,0,100);this.waiting=waiting;Invalidate();}
protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);using var fill=new SolidBrush(waiting?Brand.Purple:Brand.Lime);e.Graphics.FillRectangle(fill,0,0,waiting?Width:Width*value/100,Height);}
}
/// <summary>
/// The tray menu: dark items with white text, purple under the pointer.
/// </summary>
internal sealed class BrandMenuRenderer:ToolStripProfessionalRenderer{
protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e){using var b=new SolidBrush(Brand.Background);e.Graphics.FillRectangle(b,e.AffectedBounds);}
protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e){using var b=new SolidBrush(e.Item.Selected?Brand.Purple:Brand.Background);e.Graphics.FillRectangle(b,new Rectangle(Point.Empty,e.Item.Size));}
protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e){e.TextColor=Color.White;base.OnRenderItemText(e);}
protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e){using var p=new Pen(Brand.Purple);e.Graphics.DrawRectangle(p,0,0,e.AffectedBounds.Width-1,e.AffectedBounds.Height-1);}
}
