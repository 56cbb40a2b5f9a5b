using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
public sealed class ProBadge : Control {
 public ContentAlignment TextAlign{get;set;}=ContentAlignment.MiddleCenter;
 public ProBadge(){SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);AutoSize=false;TabStop=false;}
 /// <summary>
 /// Painting the parent's colour makes the corners outside the pill blend in.
 /// </summary>
 protected override void OnPaintBackground(PaintEventArgs e){e.Graphics.Clear(Parent==null?Color.FromArgb(17,18,21):Parent.BackColor);}
 /// <summary>
 /// d is the shorter side minus 2, leaving a 1 px margin. For 100×24, d=22, and the arcs start at
 /// x=1 and x=77. In TextAlign the centre column's bits are 0x222, the right column's 0x444, the
 /// middle row's 0x70 and the bottom row's 0x700.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){if(Width<4||Height<4)return;e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;var d=Math.Min(Width,Height)-2;using(var path=new GraphicsPath()){path.AddArc(1,1,d,d,90,180);path.AddArc(Width-d-1,1,d,d,270,180);path.CloseFigure();using(var brush=new SolidBrush(BackColor))e.Graphics.FillPath(brush,path);}var align=(int)TextAlign;TextRenderer.DrawText(e.Graphics,Text,Font,ClientRectangle,ForeColor,((align&0x222)!=0?TextFormatFlags.HorizontalCenter:(align&0x444)!=0?TextFormatFlags.Right:TextFormatFlags.Left)|TextFormatFlags.SingleLine|((align&0x70)!=0?TextFormatFlags.VerticalCenter:(align&0x700)!=0?TextFormatFlags.Bottom:TextFormatFlags.Top)|TextFormatFlags.NoPadding);}
}
