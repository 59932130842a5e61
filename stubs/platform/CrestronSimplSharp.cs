// Stand-in for the control processor's SDK, which no registry serves: the page-list file only imports this namespace.
namespace Crestron.SimplSharp { }
