// Stand-in for the ODA File Converter that ODAFileConverterWrapper starts:
//   ODAFileConverter inputDir outputDir version DXF|DWG recurse audit
// It copies each drawing (*.dwg, *.dxf) of inputDir to outputDir under the output type's
// extension, content unchanged: drawings for it are DXF text, also under a .dwg name.
using System;
using System.IO;

if (args.Length != 6 || !Directory.Exists(args[0]) || (args[3] != "DXF" && args[3] != "DWG") || (args[4] != "0" && args[4] != "1"))
{
    Console.Error.WriteLine("usage: ODAFileConverter inputDir outputDir version DXF|DWG recurse(0|1) audit(0|1)");
    return 1;
}

var extension = "." + args[3].ToLowerInvariant();
var option = args[4] == "1" ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
foreach (var file in Directory.EnumerateFiles(args[0], "*", option))
{
    var ext = Path.GetExtension(file).ToLowerInvariant();
    if (ext != ".dwg" && ext != ".dxf") continue;
    var target = Path.Combine(args[1], Path.ChangeExtension(Path.GetRelativePath(args[0], file), extension));
    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
    File.Copy(file, target, true);
    Console.WriteLine($"{file} -> {target}");
}
return 0;
