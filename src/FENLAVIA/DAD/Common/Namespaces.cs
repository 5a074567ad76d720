// FingerprintCtrl.cs and EcuMapping.cs import these two namespaces, but no type of this source
// belongs to them; the declarations only let those using directives compile.
namespace FENLAVIA.DAD.Common { }
namespace FENLAVIA.DAD.Console { }
