// Stand-in for System.Windows.Media.Animation of Silverlight for Windows Phone 7.1: a storyboard
// whose DoubleAnimations, on Begin, put their To value on the named target at once (no frames).
using System.Collections.ObjectModel;
using System.Windows.Data;
using System.Windows.Markup;

namespace System.Windows
{
    public struct Duration
    {
        public Duration(TimeSpan timeSpan)
        {
            TimeSpan = timeSpan;
        }

        public TimeSpan TimeSpan { get; private set; }
    }
}

namespace System.Windows.Media.Animation
{
    public abstract class Timeline : DependencyObject
    {
        public Duration Duration { get; set; }

        /// <summary>The component whose names Storyboard.TargetName refers to (set when x:Name is registered).</summary>
        internal FrameworkElement NameScope { get; set; }
    }

    public sealed class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }
    }

    [ContentProperty("Children")]
    public sealed class Storyboard : Timeline
    {
        public static readonly DependencyProperty TargetNameProperty =
            DependencyProperty.RegisterAttached("TargetName", typeof(string), typeof(Storyboard), null);
        public static readonly DependencyProperty TargetPropertyProperty =
            DependencyProperty.RegisterAttached("TargetProperty", typeof(PropertyPath), typeof(Storyboard), null);

        readonly Collection<Timeline> children = new Collection<Timeline>();

        public Collection<Timeline> Children { get { return children; } }

        public void Begin()
        {
            foreach (var child in children)
            {
                var animation = child as DoubleAnimation;
                var scope = child.NameScope ?? NameScope;
                var name = (string)child.GetValue(TargetNameProperty);
                var path = (PropertyPath)child.GetValue(TargetPropertyProperty);
                // Nested storyboards, other timeline types and animations without To are skipped.
                // A TargetName that can't be resolved is ignored, where Silverlight throws
                // InvalidOperationException.
                if (animation == null || !animation.To.HasValue || scope == null || name == null || path == null)
                    continue;
                var target = scope.FindName(name) as DependencyObject;
                if (target == null)
                    continue;
                var dp = DependencyProperty.Find(target.GetType(), path.Path);
                if (dp != null)
                    target.SetValue(dp, animation.To.Value);
            }
        }
    }
}
