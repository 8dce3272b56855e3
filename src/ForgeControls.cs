using System;
using System.Drawing;
using System.Windows.Forms;
namespace AlbeRia {
 /// <summary>
 /// The window's flat button: FillColor, HoverColor while the mouse is over it, a 1 px BorderColor
 /// frame and centred text, dimmed when disabled. Click works as a button's.
 /// </summary>
 internal sealed class ForgeButton : Button {
  public Color FillColor=Color.FromArgb(25,31,33), HoverColor=Color.FromArgb(35,43,45), BorderColor=Color.FromArgb(60,69,70);
  bool hover;
  public ForgeButton(){ Cursor=Cursors.Hand; SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.ResizeRedraw,true); }
  protected override void OnMouseEnter(EventArgs e){ hover=true; Invalidate(); base.OnMouseEnter(e); }
  protected override void OnMouseLeave(EventArgs e){ hover=false; Invalidate(); base.OnMouseLeave(e); }
  protected override void OnPaint(PaintEventArgs e){
   using(var fill=new SolidBrush(hover&&Enabled?HoverColor:FillColor)) e.Graphics.FillRectangle(fill,ClientRectangle);
   using(var pen=new Pen(BorderColor)) e.Graphics.DrawRectangle(pen,0,0,Width-1,Height-1);
   using(var text=new SolidBrush(Enabled?ForeColor:Color.FromArgb(110,ForeColor))) using(var format=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center}) e.Graphics.DrawString(Text,Font,text,ClientRectangle,format);
  }
 }
 /// <summary>A panel with a 1 px BorderColor frame.</summary>
 internal sealed class ForgePanel : Panel {
  public Color BorderColor=Color.FromArgb(43,51,52);
  public ForgePanel(){ DoubleBuffered=true; SetStyle(ControlStyles.ResizeRedraw,true); }
  protected override void OnPaint(PaintEventArgs e){ base.OnPaint(e); using(var pen=new Pen(BorderColor)) e.Graphics.DrawRectangle(pen,0,0,Width-1,Height-1); }
 }
 /// <summary>A thin bar that fills the share Value/Maximum in the window's amber on a dark track.</summary>
 internal sealed class ForgeProgress : Control {
  int maximum=100, current;
  public ForgeProgress(){ DoubleBuffered=true; SetStyle(ControlStyles.ResizeRedraw,true); }
  public int Maximum { get { return maximum; } set { if(maximum!=value){ maximum=value; Invalidate(); } } }
  public int Value { get { return current; } set { if(current!=value){ current=value; Invalidate(); } } }
  protected override void OnPaint(PaintEventArgs e){
   using(var track=new SolidBrush(Color.FromArgb(31,39,40))) e.Graphics.FillRectangle(track,ClientRectangle);
   int filled=maximum>0?(int)((long)Width*Math.Max(0,Math.Min(current,maximum))/maximum):0;
   using(var bar=new SolidBrush(Color.FromArgb(201,133,66))) e.Graphics.FillRectangle(bar,0,0,filled,Height);
  }
 }
}
