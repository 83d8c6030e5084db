/*
 * Shows a small notification window that fades in over 300 ms, stays for five seconds, then fades
 * out over 1.2 s and closes itself. ShowEffect starts the fade-in and a DispatcherTimer whose tick
 * stops the timer and calls HideEffect, whose completed animation closes the window; HideEffect
 * can also be called directly to dismiss it sooner.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace UploadFTP
{
  public partial class SyncHint : Window
  {
    public SyncHint()
    {
      InitializeComponent();
    }

    public void ShowEffect()
    {
      //from opacity=0 to opacity=1 in 300ms
      DoubleAnimation opacityAnimation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300));

      this.BeginAnimation(Window.OpacityProperty, opacityAnimation);
      
      Show();

      hideTimer.Interval = TimeSpan.FromSeconds(5);
      hideTimer.Tick += new EventHandler(hideTimer_Tick);

      hideTimer.Start();
    }

    DispatcherTimer hideTimer = new DispatcherTimer();

    void hideTimer_Tick(object sender, EventArgs e)
    {
      hideTimer.Stop();

      HideEffect();
    }

    public void HideEffect()
    {
      // Only the target value is given, so the fade starts from whatever opacity the window has at
      // that moment.
      DoubleAnimation opacityAnimation = new DoubleAnimation(0, TimeSpan.FromMilliseconds(1200));

      opacityAnimation.Completed += new EventHandler(opacityAnimation_Completed);
      this.BeginAnimation(Window.OpacityProperty, opacityAnimation);
    }

    void opacityAnimation_Completed(object sender, EventArgs e)
    {
      Close();
    }
  }
}
