namespace Carbon.Network
{
    public abstract class ProtocolSuiteAspect
    {
        /// <summary>
        /// Called after all protocols have been bound and can be used to hook up cross protocol events.
        /// </summary>
        protected abstract void OnBindSuite(IProtocolSuiteAspectHooks hooks, INetworkStatusNotifier notifier);
        
        /// <summary>
        /// Called after all protocols have been bound on each layer to register datagram builders with a factory.
        /// </summary>
        protected abstract void OnRegisterDatagramBuilders();

        // REVIEW: Helps with some of the network provider callbacks, but its access needs to be limited to methods only and not potentially bug causing properties.
        protected IProtocolSuite Suite { get; private set; } = null;

        /// <summary>
        /// Called for all layers in the suite, and thus should not be overridden. Developers should implement the correct virtual abstract methods to control their behavior.
        /// </summary>
        /// <param name="suite">Reference to the protocol suite that this layer is being bound into.</param>
        /// <param name="hooks">Supports passive hook callbacks from protocol suites.</param>
        /// <param name="notifier">Provides APIs for hooking up event handling to subsystems like the network manager.</param>
        public void BindSuite(IProtocolSuite suite, IProtocolSuiteAspectHooks hooks, INetworkStatusNotifier notifier)
        {
            // The suite is set before the hooks run, so subclasses can use Suite inside
            // OnBindSuite.
            Suite = suite;

            // Perform the rest of the subclass initialization.
            OnBindSuite(hooks, notifier);
            // Builders are registered after OnBindSuite, so they can depend on state set up during
            // binding.
            OnRegisterDatagramBuilders();
        }
    }
}
