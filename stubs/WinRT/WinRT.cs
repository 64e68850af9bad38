/*
 * STAND-IN, not the Windows Runtime: the few Windows.Graphics.Capture, DirectX and Foundation
 * types that CaptureHelper/CaptureHelper.cs names, so the capture helper builds for net48 and runs
 * under Mono. Screen capture is a device and renderer that this machine lacks, so
 * GraphicsCaptureSession.IsSupported() answers false, as on a Windows without it, and every
 * capture entry point throws NotSupportedException instead of producing frames.
 */
using System;

namespace Windows.Foundation {
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Graphics {
    public struct SizeInt32 {
        public int Width;
        public int Height;
    }
}

namespace Windows.Graphics.DirectX {
    public enum DirectXPixelFormat {
        B8G8R8A8UIntNormalized = 87
    }
}

namespace Windows.Graphics.DirectX.Direct3D11 {
    public interface IDirect3DDevice : IDisposable {
    }

    public interface IDirect3DSurface : IDisposable {
    }
}

namespace Windows.Graphics.Capture {
    using Windows.Foundation;
    using Windows.Graphics.DirectX;
    using Windows.Graphics.DirectX.Direct3D11;

    public sealed class GraphicsCaptureItem {
        private GraphicsCaptureItem() {
        }

        public SizeInt32 Size { get; private set; }

        public event TypedEventHandler<GraphicsCaptureItem, object> Closed;
    }

    public sealed class GraphicsCaptureSession : IDisposable {
        private GraphicsCaptureSession() {
        }

        public static bool IsSupported() {
            return false;
        }

        public bool IsCursorCaptureEnabled { get; set; }

        public void StartCapture() {
            throw new NotSupportedException("Windows Graphics Capture unavailable");
        }

        public void Dispose() {
        }
    }

    public sealed class Direct3D11CaptureFrame : IDisposable {
        private Direct3D11CaptureFrame() {
        }

        public SizeInt32 ContentSize { get; private set; }

        public IDirect3DSurface Surface { get; private set; }

        public void Dispose() {
        }
    }

    public sealed class Direct3D11CaptureFramePool : IDisposable {
        private Direct3D11CaptureFramePool() {
        }

        public event TypedEventHandler<Direct3D11CaptureFramePool, object> FrameArrived;

        public static Direct3D11CaptureFramePool CreateFreeThreaded(IDirect3DDevice device,
            DirectXPixelFormat format, int buffers, SizeInt32 size) {
            throw new NotSupportedException("Windows Graphics Capture unavailable");
        }

        public GraphicsCaptureSession CreateCaptureSession(GraphicsCaptureItem item) {
            throw new NotSupportedException("Windows Graphics Capture unavailable");
        }

        public void Recreate(IDirect3DDevice device, DirectXPixelFormat format, int buffers,
            SizeInt32 size) {
            throw new NotSupportedException("Windows Graphics Capture unavailable");
        }

        public Direct3D11CaptureFrame TryGetNextFrame() {
            return null;
        }

        public void Dispose() {
        }
    }
}
