// Stand-in for stdole's StdFont and IFont: the served stdole package creates a StdFont only through
// Windows' COM (ole32), which Mono lacks. Under Mono a GDI+ font has no usable handle, so hFont is 0.
namespace stdole {
    public interface IFont {
        string Name { get; set; }
        decimal Size { get; set; }
        int hFont { get; }
    }

    public class StdFont : IFont {
        public string Name { get; set; }
        public decimal Size { get; set; }
        public int hFont { get { return 0; } }
    }
}
