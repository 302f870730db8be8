// Namespaces that files name in their using lines and that hold nothing they call.
namespace Carbon.Core.Unity { }
namespace Carbon.Core.Net { }
namespace Carbon.Core.Logging { }
namespace Carbon.Core.Concurrency { }
namespace Carbon.Core.IO { }
