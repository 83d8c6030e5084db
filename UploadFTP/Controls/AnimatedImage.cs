/*
 * The busy sign shown while a background check runs: an open ring drawn in code that keeps
 * turning for as long as the control is shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace UploadFTP.Controls
{
    public class AnimatedImage : Image
    {
        public AnimatedImage()
        {
            Source = new DrawingImage(new GeometryDrawing(null, new Pen(Brushes.SteelBlue, 4),
                Geometry.Parse("M 16,2 A 14,14 0 1 1 2,16")));
            RenderTransformOrigin = new Point(0.5, 0.5);
            RotateTransform rotation = new RotateTransform();
            RenderTransform = rotation;
            rotation.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });
        }
    }
}
