// The classes that ObriTo shares with ObbeZa, and the older names of ObriTo's own.
global using IniFile = ObbeZa.IniFile;
global using JALVERASuiteLog = ObriTo.RPCSuiteLog;
global using ObriTo.Models;
