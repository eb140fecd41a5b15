using System;
using System.Reflection;

namespace EldaNix.Server
{
    /// <summary>
    /// Plain data holder with public fields and no validation, so any field may be null.
    /// </summary>
    public class ModuleInfo
    {
	public String ModuleType;
	public String ClassName;
	public Assembly Module;
    }
}
