#!/usr/bin/env bash
# Starts the stand-ins and then the program against them (under Xvfb where there is no display).
# Log in with the seed key demo-key-0001.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
bash "$here/native/build.sh"
bash "$here/start-standins.sh"
set -a; source "$here/.run/env"; set +a
# Debian's rclone (1.60) cannot load a custom CA bundle: with this machine's AWS_CA_BUNDLE set,
# every S3 command of the program's rclone fails ("LoadCustomCABundleError"). The stand-ins need none.
unset AWS_CA_BUNDLE
# The stand-ins for `open` (preview, links) record what the program asks to open; web addresses go
# to Debian's chromium, standing in for the system browser (Google sign-in and the sheet picker).
command -v chromium >/dev/null || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends chromium >/dev/null; }
export PATH="$here/bin:$PATH"
# The program runs in stubs/.run/workdir. Set Logo reads the logo folder of an outside program's
# drive, X:\Templates\Borders\Logos; on Linux that path names a folder of that name in the
# working directory, which is made here.
mkdir -p "$here/.run/workdir/X:\Templates\Borders\Logos"
cd "$here/.run/workdir"
if [ -z "${DISPLAY:-}" ]; then
    command -v xvfb-run >/dev/null || { apt-get update -qq && apt-get install -y -qq xvfb xauth >/dev/null; }
    exec xvfb-run -a -s "-screen 0 1400x900x24" dotnet run --project "$here/../src/DalveTro.csproj" "$@"
fi
exec dotnet run --project "$here/../src/DalveTro.csproj" "$@"
