/*
 * Exposes the applied installed tools as a read-only list; ToolMaterializer treats a null library
 * or an empty list as no tools.
 */
using System.Collections.Generic;

namespace Singular.Runtime.Local;

public interface IToolLibrary
{
    IReadOnlyList<InstalledTool> Applied { get; }
}
