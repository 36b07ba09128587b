#!/usr/bin/env bash
# Builds the stand-in reference assemblies (mscorlib.dll, System.dll) into one folder and registers
# that folder as the Windows Phone 8 SDK's installer does: the default value of
# HKEY_CURRENT_USER\SOFTWARE\Microsoft\Microsoft SDKs\WindowsPhone\v8.0\Framework Reference Assemblies,
# kept by Mono in the file below.
set -e
here=$(cd "$(dirname "$0")" && pwd)
out="$here/bin/ReferenceAssemblies"
dotnet build "$here/System" -o "$out" -nologo -v q
key="$HOME/.mono/registry/CurrentUser/software/microsoft/microsoft sdks/windowsphone/v8.0/framework reference assemblies"
mkdir -p "$key"
printf '<values><value name="" type="string">%s</value></values>\n' "$out" > "$key/values.xml"
echo "Registered $out"
