using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
public sealed class ProBadge : Control {
 public ContentAlignment TextAlign{get;set;}
 public ProBadge(){SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);AutoSize=false;TabStop=false;}
 /// <summary>
 /// Painting the parent's colour makes the corners outside the pill blend in.
 /// </summary>
 protected override void OnPaintBackground(PaintEventArgs e){e.Graphics.Clear(Parent==null?Color.FromArgb(17,18,21):Parent.BackColor);}
 /// <summary>
 /// d is the shorter side minus 2, leaving a 1 px margin. For 100×24, d=22, and the arcs start at
 /// x=1 and x=77.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){if(Width<4||Height<4)return;e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;var d=Math.Min(Width,Height)-2;using(var path=new GraphicsPath()){path.AddArc(1,1,d,d,90,180);path.AddArc(Width-d-1,1,d,d,270,180);path.CloseFigure();using(var brush=new SolidBrush(BackColor))e.Graphics.FillPath(brush,path);}TextRenderer.DrawText(e.Graphics,Text,Font,ClientRectangle,ForeColor,TextFormatFlags.HorizontalCenter|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);}
}
