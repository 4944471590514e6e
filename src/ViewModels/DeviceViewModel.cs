/*
 * Plain holder for one device's name, IP address, type, model and manufacturer, all as text, with
 * no change notification.
 */
namespace SollaVo.ViewModels
{
    class DeviceViewModel
    {
        public string Name { get; set; }
        public string IP { get; set; }
        public string Type { get; set; }
        public string Model { get; set; }
        public string Manufacturer { get; set; }
    }
}
