/*
 * Collects the game's stdout and stderr lines in a shared static list and shows them in a single
 * read-only console window. AddLine is called from the process reader threads and Reset starts a
 * new run; both take the list lock. The window's timer, on the UI thread, copies the lines it has
 * not shown yet under the same lock and appends them after releasing it. A changed run counter
 * tells the window to clear its box and start again from the first line.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
namespace AlbeRia {
 /// <summary>
 /// The game's output for the current run. LaunchRunner's reader threads add lines; the window's
 /// timer shows new ones every 300 ms, as the main window reads App's fields.
 /// </summary>
 internal sealed class GameConsoleForm : Form {
  /// <summary>
  /// Shared by the reader threads and the window, so every access goes through lock(lines).
  /// </summary>
  static readonly List<string> lines=new List<string>();
  static int run;
  static GameConsoleForm current;
  private readonly TextBox box=new TextBox();
  private readonly Timer timer=new Timer();
  /// <summary>
  /// shown counts lines already in the box; shownRun starts at -1 so the first ShowNewLines always
  /// syncs with run.
  /// </summary>
  int shown, shownRun=-1;
  /// <summary>
  /// Bumping run, not only clearing, lets an open window notice a reset even when new lines arrive
  /// before its next tick; otherwise it would skip the first shown lines of the new run.
  /// </summary>
  public static void Reset(){ lock(lines){ lines.Clear(); run++; } }
  /// <summary>
  /// A redirected stream reports null Data when it closes, and that is dropped.
  /// </summary>
  public static void AddLine(string line){ if(line!=null) lock(lines) lines.Add(line); }
  public static void Open(Form owner){
   // Only one console exists at a time: a closed, disposed one is replaced, and an open one is
   // restored and brought to the front.
   if(current==null || current.IsDisposed){ current=new GameConsoleForm(); current.Show(owner); return; }
   if(current.WindowState==FormWindowState.Minimized) current.WindowState=FormWindowState.Normal;
   current.Activate();
  }
  GameConsoleForm() {
   Text="AlbeRia  |  Логи игры"; ClientSize=new System.Drawing.Size(820,480); StartPosition=FormStartPosition.CenterParent;
   BackColor=System.Drawing.Color.FromArgb(9,13,15); ForeColor=System.Drawing.Color.FromArgb(231,236,232); Font=new System.Drawing.Font("Segoe UI",10f); Padding=new Padding(12);
   box.Multiline=true; box.ReadOnly=true; box.WordWrap=false; box.ScrollBars=ScrollBars.Both; box.Dock=DockStyle.Fill; box.BorderStyle=BorderStyle.FixedSingle;
   box.BackColor=System.Drawing.Color.FromArgb(16,21,23); box.ForeColor=System.Drawing.Color.FromArgb(208,214,210); box.Font=new System.Drawing.Font("Consolas",9f);
   Controls.Add(box);
   timer.Interval=300; timer.Tick += delegate { ShowNewLines(); }; timer.Start();
   FormClosed += delegate { timer.Stop(); };
   ShowNewLines();
  }
  void ShowNewLines() {
   var text=new StringBuilder();
   // The text is built under the lock and appended to the TextBox outside it, so reader threads
   // wait only for the copy.
   lock(lines){ if(shownRun!=run){ box.Clear(); shown=0; shownRun=run; } for(;shown<lines.Count;shown++) text.Append(lines[shown]).Append("\r\n"); }
   if(text.Length>0) box.AppendText(text.ToString());
  }
 }
}
