namespace Carbon.Network
{
}
