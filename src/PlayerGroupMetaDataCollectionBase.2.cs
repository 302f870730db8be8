using Carbon.Core;

namespace Carbon.Network
{
}
