using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("CyviRel.Tests")]
