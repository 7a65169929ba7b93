using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("CB_Alfresco")]
[assembly: AssemblyDescription("Export to Alfresco")]
[assembly: ComVisible(false)]
[assembly: Guid("6f0c2a8e-3b1d-4c57-9e42-7a15d0b9c3e1")]
[assembly: AssemblyVersion("1.1.0.0")]
