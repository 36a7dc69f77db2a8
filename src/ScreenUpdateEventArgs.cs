/*
 * Event data describing one screen frame: a raw pixel buffer with its width, height, stride,
 * pixel-format code, rotation and the display it belongs to. Like the property-change args it
 * derives from MarshalByRefObject, so receivers across a remoting boundary reach it through a
 * proxy, and it uses the same short lease.
 */
using System;

namespace SimTargetManagement.Core
{
    /// <summary>
    /// Sim update screen event args class
    /// </summary>
    public class ScreenUpdateEventArgs : System.MarshalByRefObject
    {
        /// <summary>
        /// The setter stores the array reference itself, so later changes the sender makes to that
        /// array are seen through BitArray.
        /// </summary>
        private byte[] _bitMapArray;
        public byte[] BitArray
        {
            get { return _bitMapArray; }
            set { _bitMapArray = value; }
        }

        private int _rotation;
        public int Rotation
        {
            get { return _rotation; }
            set { _rotation = value; }
        }

        private int _width;
        public int Width
        {
            get { return _width; }
            set { _width = value; }
        }

        private int _height;
        public int Height
        {
            get { return _height; }
            set { _height = value; }
        }

        private int _pixelFormat;
        /// <summary>
        /// 0:AEE_PIXFMT_YCROMA
        /// 3:AEE_PIXFMT_BITMAP16
        /// 4:AEE_PIXFMT_TRUECOLOR 
        /// 5:AEE_PIXFMT_24BITRGB 
        /// </summary>
        public int PixelFormat
        {
            get { return _pixelFormat; }
            set { _pixelFormat = value; }
        }

        private int _stride;
        public int Stride
        {
            get { return _stride; }
            set { _stride = value; }
        }

        private ScreenClsid _screenClsid;
        public ScreenClsid ScreenClsid
        {
            get { return _screenClsid; }
            set { _screenClsid = value; }
        }
        
        public ScreenUpdateEventArgs()
        {
        }

        /// <summary>
        /// ScreenClsid defaults to AEECLSID_DISPLAY1 when no display is given; rotation is the last
        /// parameter here.
        /// </summary>
        public ScreenUpdateEventArgs(byte[] bitArray, int width, int height, int pixelFormat, int stride, int rotation)
        {
            BitArray = bitArray;
            Rotation = rotation;
            Width = width;
            Height = height;
            PixelFormat = pixelFormat;
            Stride = stride;
            this.ScreenClsid = ScreenClsid.AEECLSID_DISPLAY1;
        }

        /// <summary>
        /// Chains to the six-argument constructor, which sets DISPLAY1, then overwrites it with the
        /// given display.
        /// </summary>
        public ScreenUpdateEventArgs(byte[] bitArray, int width, int height, int pixelFormat, int stride, int rotation, ScreenClsid screenClsid)
            : this(bitArray, width, height, pixelFormat, stride, rotation)
        {
            this.ScreenClsid = screenClsid;
        }

        /// <summary>
        /// Same lease policy as PluginPropertyChangedEventArgs: 10-second initial lease, 20-second
        /// renewal on each call and 20-second sponsorship timeout.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            System.Runtime.Remoting.Lifetime.ILease lease =
                (System.Runtime.Remoting.Lifetime.ILease)base.InitializeLifetimeService();

            if (lease.CurrentState == System.Runtime.Remoting.Lifetime.LeaseState.Initial)
            {
                lease.InitialLeaseTime = TimeSpan.FromSeconds(10);
                lease.SponsorshipTimeout = TimeSpan.FromSeconds(20);
                lease.RenewOnCallTime = TimeSpan.FromSeconds(20);
            }
            return lease;
        }
    }

}
