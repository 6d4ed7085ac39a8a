/*
 * Briefly makes a WPF window topmost: it sets Topmost through the window's dispatcher, then a
 * one-shot 100 ms timer disposes itself and clears Topmost, bringing the window forward without
 * keeping it above others.
 */
using System;
using System.Windows;
using System.Threading;


namespace BradaTro.FORMS
{
    public class TopmostSetter
    {
        System.Threading.Timer TopmostTimer { get; set; }

        public TopmostSetter(Window window)
        {
            window.Dispatcher.Invoke(new System.Action(() => { window.Topmost = true; }));

            TopmostTimer = new System.Threading.Timer(TopmostTimerCallback, window, 100, System.Threading.Timeout.Infinite);
        }

        void TopmostTimerCallback(Object window)
        {
            TopmostTimer.Dispose();
            ((Window)window).Dispatcher.Invoke(new System.Action(() => { ((Window)window).Topmost = false; }));
        }
    }

}
