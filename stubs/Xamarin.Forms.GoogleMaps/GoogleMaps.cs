// Stand-in for the Xamarin.Forms.GoogleMaps package: the map's pins, circles and camera; camera moves take effect at once, nothing is drawn.
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Forms.GoogleMaps
{
    public enum MapType
    {
        Street,
        Satellite,
        Hybrid,
        Terrain,
        None
    }

    public enum AnimationStatus
    {
        Canceled,
        Finished
    }

    public struct Position
    {
        public Position(double latitude, double longitude)
        {
            Latitude = Math.Min(Math.Max(latitude, -90.0), 90.0);
            Longitude = Math.Min(Math.Max(longitude, -180.0), 180.0);
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }

    public struct Distance
    {
        Distance(double meters)
        {
            Meters = meters;
        }

        public double Meters { get; }

        public static Distance FromMeters(double meters)
        {
            return new Distance(meters);
        }
    }

    public sealed class CameraPosition
    {
        public CameraPosition(Position target, double zoom)
        {
            Target = target;
            Zoom = zoom;
        }

        public Position Target { get; }
        public double Zoom { get; }
    }

    //A camera move: a new target, and a new zoom or the current one.
    public sealed class CameraUpdate
    {
        internal CameraUpdate(Position target, double? zoom)
        {
            Target = target;
            Zoom = zoom;
        }

        internal Position Target { get; }
        internal double? Zoom { get; }

        internal CameraPosition Apply(CameraPosition current)
        {
            return new CameraPosition(Target, Zoom ?? current.Zoom);
        }
    }

    public static class CameraUpdateFactory
    {
        public static CameraUpdate NewPosition(Position position)
        {
            return new CameraUpdate(position, null);
        }

        public static CameraUpdate NewPositionZoom(Position position, double zoom)
        {
            return new CameraUpdate(position, zoom);
        }
    }

    public sealed class BitmapDescriptor
    {
        public Stream Stream { get; set; }
    }

    public static class BitmapDescriptorFactory
    {
        public static BitmapDescriptor FromStream(Stream stream)
        {
            return new BitmapDescriptor { Stream = stream };
        }
    }

    public class Pin
    {
        public string Label { get; set; }
        public string Address { get; set; }
        public Position Position { get; set; }
        public BitmapDescriptor Icon { get; set; }
        public float Rotation { get; set; }
        public bool Flat { get; set; }
        public Point Anchor { get; set; } = new Point(0.5, 1);
    }

    public class Circle
    {
        public Position Center { get; set; }
        public Distance Radius { get; set; }
        public Color StrokeColor { get; set; } = Color.Blue;
        public Color FillColor { get; set; } = Color.Transparent;
        public float StrokeWidth { get; set; } = 1f;
    }

    public sealed class CameraMoveStartedEventArgs : EventArgs
    {
        public CameraMoveStartedEventArgs(bool isGesture)
        {
            IsGesture = isGesture;
        }

        public bool IsGesture { get; }
    }

    public sealed class CameraChangedEventArgs : EventArgs
    {
        public CameraChangedEventArgs(CameraPosition position)
        {
            Position = position;
        }

        public CameraPosition Position { get; }
    }

    public sealed class CameraIdledEventArgs : EventArgs
    {
        public CameraIdledEventArgs(CameraPosition position)
        {
            Position = position;
        }

        public CameraPosition Position { get; }
    }

    public class Map : View
    {
        CameraUpdate initialCameraUpdate;

        public ObservableCollection<Pin> Pins { get; } = new ObservableCollection<Pin>();
        public ObservableCollection<Circle> Circles { get; } = new ObservableCollection<Circle>();
        public MapType MapType { get; set; }
        public bool MyLocationEnabled { get; set; }
        public CameraPosition CameraPosition { get; private set; } = new CameraPosition(new Position(41.89, 12.49), 10);

        //Where the map opens: the camera is put there at once, without camera events.
        public CameraUpdate InitialCameraUpdate
        {
            get { return initialCameraUpdate; }
            set
            {
                initialCameraUpdate = value;
                if (value != null)
                    CameraPosition = value.Apply(CameraPosition);
            }
        }

        public event EventHandler<CameraMoveStartedEventArgs> CameraMoveStarted;
        public event EventHandler<CameraChangedEventArgs> CameraChanged;
        public event EventHandler<CameraIdledEventArgs> CameraIdled;

        public Task<AnimationStatus> MoveCamera(CameraUpdate cameraUpdate)
        {
            Move(cameraUpdate.Apply(CameraPosition), false);
            return Task.FromResult(AnimationStatus.Finished);
        }

        /// <summary>
        /// The duration is ignored: the camera jumps at once and the task is already finished,
        /// where the package animates over that time.
        /// </summary>
        public Task<AnimationStatus> AnimateCamera(CameraUpdate cameraUpdate, TimeSpan? duration = null)
        {
            return MoveCamera(cameraUpdate);
        }

        //The user drags or zooms the map to this target and zoom.
        public void MoveCameraByUser(Position target, double zoom)
        {
            Move(new CameraPosition(target, zoom), true);
        }

        /// <summary>
        /// Started, Changed and Idled all fire in that order inside this call, with one Changed per
        /// move; on a device the native map raises them later, and Changed can fire several times
        /// during an animation.
        /// </summary>
        void Move(CameraPosition position, bool isGesture)
        {
            CameraMoveStarted?.Invoke(this, new CameraMoveStartedEventArgs(isGesture));
            CameraPosition = position;
            CameraChanged?.Invoke(this, new CameraChangedEventArgs(position));
            CameraIdled?.Invoke(this, new CameraIdledEventArgs(position));
        }
    }
}
