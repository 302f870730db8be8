// Namespaces that files name in their using lines and that hold nothing they call.
namespace Carbon.Core.Unity { }
namespace Carbon.Core.Net { }
namespace Carbon.Core.Logging { }
namespace Carbon.Core.Concurrency { }
namespace Carbon.Core.IO { }
namespace Carbon.Core.Reporting { }
namespace Carbon.Core.Environments { }
namespace Carbon.Core.CryptoServices.Utilities { }
namespace Carbon.Core.Exceptions { }
namespace Carbon.Network.STUN { }
namespace Carbon.Network.Profiling { }
namespace Carbon.Network.Profiling.Concrete { }
