using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Windu.Tests")]
