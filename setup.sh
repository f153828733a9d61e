#!/bin/bash
# Seeds Mono's emulated registry with the two values the code reads (idempotent):
#  - HKLM SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full  Release = 528040 (.NET 4.8, which
#    Mono implements), checked by Util.CheckFeStatus before the export, send, download and import jobs;
#  - HKCU Software\SELVARIO\DUE\Options  FatturaElettronica_PathXslFattureAcquisto = the shipped
#    stylesheet, which the import jobs use to write each invoice's HTML page.
# Mono keeps the registry in files: one folder per key, key names in lower case.
set -e
ROOT="$(cd "$(dirname "$0")" && pwd)"
HKLM="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/microsoft/net framework setup/ndp/v4/full"
HKCU="$HOME/.mono/registry/CurrentUser/software/selvario/due/options"
mkdir -p "$HKLM" "$HKCU"
cat > "$HKLM/values.xml" <<XML
<values>
<value name="Release" type="int">528040</value>
</values>
XML
cat > "$HKCU/values.xml" <<XML
<values>
<value name="FatturaElettronica_PathXslFattureAcquisto" type="string">$ROOT/LanraTec/data/FatturaPA.xsl</value>
</values>
XML
echo "registro Mono impostato (framework 4.8, foglio di stile $ROOT/LanraTec/data/FatturaPA.xsl)"
