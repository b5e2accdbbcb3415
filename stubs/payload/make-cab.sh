#!/usr/bin/env bash
# Stand-in for the product's payload: builds a sample 1.cab into the folder given, holding the
# fourteen files that the installer names. HPAsset.exe carries a file version, the two
# IXVEVO.ActiveCheckLocalMode assemblies that go to the GAC are strong-named, the rest are
# placeholders. Needs mcs, sn and gcab.
set -eu
out=$(cd "${1:?usage: make-cab.sh OUTPUT_DIR}" && pwd)
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
cd "$work"

echo '[assembly: System.Reflection.AssemblyFileVersion("8.2.5.1")] class HPAsset { static void Main() { } }' > HPAsset.cs
mcs -nologo -out:HPAsset.exe HPAsset.cs

sn -q -k payload.snk
for name in ServiceFacade SessionManager; do
  echo "namespace IXVEVO.ActiveCheckLocalMode { public class $name { } }" > "$name.cs"
  mcs -nologo -target:library -keyfile:payload.snk -out:"IXVEVO.ActiveCheckLocalMode.$name.dll" "$name.cs"
done

placeholders="HPDObject.exe IXVEVO.ActiveCheckLocalMode.Ccl.dll IXVEVO.ActiveCheckLocalMode.SharedObjects.dll
  IXVEVO.ActiveCheckLocalMode.UpdateEngine.dll IXVEVO.ActiveCheckLocalMode.DetectEngine.dll ICSharpCode.SharpZipLib.dll
  zlibvc.dll DScan32.dll ActiveCheck.config XMLConfig_round2light.ini XMLConfig_SYSID.ini"
for file in $placeholders; do
  echo "sample payload: $file" > "$file"
done

gcab -c -n "$out/1.cab" HPAsset.exe IXVEVO.ActiveCheckLocalMode.ServiceFacade.dll \
  IXVEVO.ActiveCheckLocalMode.SessionManager.dll $placeholders
