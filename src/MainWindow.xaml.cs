/*
 * Hosts the launcher's borderless main window and its splash sequence. When the window loads, it
 * starts the view model's initialization, the looping background video and a fade-in and zoom of
 * the splash image. A 100 ms timer then polls the view model until initialization completes, and
 * at that point the splash overlay fades out with a sound at the user's master volume. Closing the
 * window shuts the application down explicitly, because App uses explicit shutdown mode.
 */
using Welvedex.UI.ViewModels;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Welvedex;

public partial class MainWindow : Window
{
    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.InitializeCommand.Execute(null);
            // Initialization is started through the command rather than awaited, so completion is
            // detected by polling IsInitializationComplete.
            WatchForInitializationComplete(vm);
        }
        
        BackgroundVideo?.Play();
        
        PlaySplashAnimation();
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        e.Cancel = false;
        BackgroundVideo?.Stop();
        // Needed because App sets ShutdownMode.OnExplicitShutdown; without this call, the process
        // would keep running after the window closes.
        Application.Current?.Shutdown();
    }

    private void WatchForInitializationComplete(MainViewModel viewModel)
    {
        var timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };

        // The timer stops only once initialization reports completion, and the overlay is hidden
        // exactly once at that moment.
        timer.Tick += (_, _) =>
        {
            if (viewModel.IsInitializationComplete)
            {
                timer.Stop();
                HideSplashOverlay();
            }
        };

        timer.Start();
    }

    private void HideSplashOverlay()
    {
        if (SplashOverlay == null)
        {
            return;
        }

        PlaySplashSound();

        // HoldEnd keeps the overlay at opacity 0 after the 4.5-second ease-in fade.
        var fadeOutStoryboard = new Storyboard
        {
            FillBehavior = FillBehavior.HoldEnd
        };

        var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(4500))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };

        Storyboard.SetTarget(fadeOut, SplashOverlay);
        Storyboard.SetTargetProperty(fadeOut, new PropertyPath("Opacity"));

        fadeOutStoryboard.Children.Add(fadeOut);
        
        fadeOutStoryboard.Completed += (_, _) =>
        {
            // A fully transparent overlay would still catch mouse clicks, so hit testing is turned
            // off once the fade finishes to let input reach the controls beneath.
            SplashOverlay.IsHitTestVisible = false;
        };

        fadeOutStoryboard.Begin();
    }

    private void PlaySplashSound()
    {
        try
        {
            string soundFileName = "DalralinLogo_Fade.wav";

            if (DataContext is MainViewModel vm)
            {
                soundFileName = vm.GetSplashSoundFileName();
            }

            var basePath = AppDomain.CurrentDomain.BaseDirectory;
            var soundDir = Path.Combine(basePath, "Assets", "Audios", "Sounds");
            var soundPath = Path.Combine(soundDir, soundFileName);

            // If the view model's chosen sound file is missing, falls back to the default file; if
            // that is missing too, no sound plays.
            if (!File.Exists(soundPath) && !string.Equals(soundFileName, "DalralinLogo_Fade.wav", StringComparison.OrdinalIgnoreCase))
            {
                soundPath = Path.Combine(soundDir, "DalralinLogo_Fade.wav");
            }

            if (File.Exists(soundPath))
            {
                var volumePercent = 25.0;
                if (DataContext is MainViewModel viewModel)
                {
                    volumePercent = viewModel.MasterVolume;
                }

                var sound = new System.Windows.Media.MediaPlayer();
                sound.Open(new Uri(soundPath, UriKind.Absolute));
                // MasterVolume is a percentage, and MediaPlayer expects 0 to 1: 25 becomes 0.25.
                sound.Volume = volumePercent / 100.0;
                sound.Play();
            }
        }
        catch (Exception)
        {
        }
    }

    private void BackgroundVideo_MediaEnded(object sender, RoutedEventArgs e)
    {
        if (sender is MediaElement mediaElement)
        {
            // Rewinds and replays, so the background video loops.
            mediaElement.Position = TimeSpan.Zero;
            mediaElement.Play();
        }
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            // Lets the user drag the window by pressing anywhere that raises this event.
            DragMove();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void MaximizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void PlaySplashAnimation()
    {
        var storyboard = new Storyboard
        {
            FillBehavior = FillBehavior.HoldEnd
        };

        // Each animation waits 300 ms, then runs for 400 ms, so the splash image reaches full
        // opacity and scale 1 (from 0.8) at 700 ms.
        var opacityAnimation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(400))
        {
            BeginTime = TimeSpan.FromMilliseconds(300),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };

        var scaleXAnimation = new DoubleAnimation(0.8, 1, TimeSpan.FromMilliseconds(400))
        {
            BeginTime = TimeSpan.FromMilliseconds(300),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };

        var scaleYAnimation = new DoubleAnimation(0.8, 1, TimeSpan.FromMilliseconds(400))
        {
            BeginTime = TimeSpan.FromMilliseconds(300),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };

        if (SplashImage != null)
        {
            Storyboard.SetTarget(opacityAnimation, SplashImage);
            Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath("Opacity"));

            Storyboard.SetTarget(scaleXAnimation, SplashImage);
            // The path resolves only if SplashImage has a ScaleTransform as its RenderTransform.
            Storyboard.SetTargetProperty(scaleXAnimation, new PropertyPath("(UIElement.RenderTransform).(ScaleTransform.ScaleX)"));

            Storyboard.SetTarget(scaleYAnimation, SplashImage);
            Storyboard.SetTargetProperty(scaleYAnimation, new PropertyPath("(UIElement.RenderTransform).(ScaleTransform.ScaleY)"));

            storyboard.Children.Add(opacityAnimation);
            storyboard.Children.Add(scaleXAnimation);
            storyboard.Children.Add(scaleYAnimation);
        }

        // When SplashImage is null, the storyboard has no children and starting it has no visible
        // effect.
        storyboard.Begin();
    }
}
