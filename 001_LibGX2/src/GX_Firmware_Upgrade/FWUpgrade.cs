using System.ServiceProcess;
using WinUsbSharp;

namespace LibGX
{
}
