using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("TestProject1")]
