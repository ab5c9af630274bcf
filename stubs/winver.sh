# Stands in for the Windows version a Windows 10 host has in its registry: HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion, DWORD CurrentMajorVersionNumber = 10.
# Writes it into Mono's registry store ($MONO_REGISTRY_PATH, default /etc/mono/registry: one lowercase folder per key, values in values.xml).
# Safe to run twice; "winver.sh --remove" deletes it (the setup then shows its requirement message and exits 5).

key="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/microsoft/windows nt/currentversion"
if [ "$1" = "--remove" ]; then
    rm -f "$key/values.xml"
else
    mkdir -p "$key" && printf '<values>\n<value name="CurrentMajorVersionNumber"\ntype="int">10</value>\n</values>\n' > "$key/values.xml"
fi
