// Stand-in for the host platform: WPF and WinForms helpers of the host that the project's views
// call. WPF does not run on Mono, so the WPF helpers are built and followed through the code, not
// run; NonSecureWebBrowser, the export dialog's preview, is WinForms and does run.
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JetBrains.DataFlow;
using JetBrains.Util.Interop;

namespace JetBrains.UI.Controls.Browser
{
  /// <summary>A web browser control for local preview files.</summary>
  public class NonSecureWebBrowser : System.Windows.Forms.WebBrowser
  {
  }
}

namespace JetBrains.Util.Interop
{
  public struct DpiResolution
  {
    public static readonly DpiResolution DeviceIndependent96Dpi = new DpiResolution(96, 96);

    public DpiResolution(double dpiX, double dpiY)
    {
      DpiX = dpiX;
      DpiY = dpiY;
    }

    public double DpiX { get; }
    public double DpiY { get; }
  }
}

namespace JetBrains.Application.UI.Extensions
{
  public static class AvalonEx
  {
    /// <summary>Draws the image into a bitmap of the given size at the given resolution.</summary>
    public static BitmapSource Rasterize(this ImageSource source, DpiResolution dpi, Size size)
    {
      var visual = new DrawingVisual();
      using (var context = visual.RenderOpen())
        context.DrawImage(source, new Rect(size));
      var bitmap = new RenderTargetBitmap((int) (size.Width * dpi.DpiX / 96), (int) (size.Height * dpi.DpiY / 96), dpi.DpiX, dpi.DpiY, PixelFormats.Pbgra32);
      bitmap.Render(visual);
      return bitmap;
    }
  }
}

namespace JetBrains.DataFlow.Interop
{
  public static class PropertyBinding
  {
    /// <summary>Keeps the dependency property and the property equal in both directions for the lifetime.</summary>
    public static void CreateBidirectional<T>(Lifetime lifetime, IProperty<T> property, DependencyObject target, DependencyProperty targetProperty)
    {
      target.SetValue(targetProperty, property.Value);
      property.Change.Advise(lifetime, args => target.SetValue(targetProperty, args.New));
      var descriptor = DependencyPropertyDescriptor.FromProperty(targetProperty, target.GetType());
      EventHandler onTargetChanged = (sender, args) => property.Value = (T) target.GetValue(targetProperty);
      lifetime.AddBracket(() => descriptor.AddValueChanged(target, onTargetChanged), () => descriptor.RemoveValueChanged(target, onTargetChanged));
    }
  }
}

namespace JetBrains.UI.SrcView.Behavior
{
  public static class AvalonBehaviorHelpers
  {
    /// <summary>
    /// Registers an attached property that runs the behaviour for each element it is set on, for as
    /// long as the value stays set.
    /// </summary>
    public static DependencyProperty RegisterBehavior<TValue, TOwner>(string name, Action<Lifetime, TValue, FrameworkElement> run) where TValue : class
    {
      var attachments = new System.Runtime.CompilerServices.ConditionalWeakTable<DependencyObject, LifetimeDefinition>();
      return DependencyProperty.RegisterAttached(name, typeof(TValue), typeof(TOwner), new PropertyMetadata(null, (element, args) =>
      {
        if (attachments.TryGetValue(element, out var previous))
        {
          attachments.Remove(element);
          previous.Terminate();
        }
        if (args.NewValue is TValue value)
        {
          var definition = Lifetimes.Define();
          attachments.Add(element, definition);
          run(definition.Lifetime, value, (FrameworkElement) element);
        }
      }));
    }
  }
}
