// The report code imports MigraDoc.DocumentObjectModel and MigraDoc.Rendering. The served MIT port
// MigraDocCore (1.3.67) holds the same classes under MigraDocCore.*, which the project file imports
// for every file; these empty declarations only let the original using directives compile.
namespace MigraDoc.DocumentObjectModel { }
namespace MigraDoc.Rendering { }
