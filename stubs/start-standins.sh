#!/usr/bin/env bash
# Starts, in the background on 127.0.0.1, stand-ins for the outside servers DalveTro talks to:
#   - StandInServer (GF web API, colour correction, webhooks, update feed, connectivity probe) :5080
#   - S3 (s3rver, buckets gf-events-hires, gf-events-lowres and gf-app-logs, keys S3RVER/S3RVER)          :4569
#   - SMB share "photos" (samba, user gfuser / gfpass), driven by rclone                       :445
# Installs what is missing (apt-get, npm) first, waits until each answers, checks it, writes PIDs
# to stubs/.run/pids and the program's env vars to stubs/.run/env (source it). Stop with
# stop-standins.sh. Run as root. Options: --fresh wipes S3 and SMB data first.
# Env: STANDIN_TIMEOUT (seconds each stand-in may take to come up, default 60),
#      STANDIN_SEED (seed JSON for StandInServer, default its seed.json).
set -euo pipefail
HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
RUN="$HERE/.run"
TIMEOUT="${STANDIN_TIMEOUT:-60}"
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1 DEBIAN_FRONTEND=noninteractive

log() { echo "[standins $(date +%T)] $*"; }
die() { # on failure, stop whatever this run already started (logs stay in stubs/.run/)
    echo "[standins $(date +%T)] ERROR: $*" >&2
    if [ -s "$RUN/pids" ]; then bash "$HERE/stop-standins.sh" >&2; fi
    exit 1
}
[ "$(id -u)" = 0 ] || die "run as root (needs apt-get, useradd and port 445)"

# ---------------------------------------------------------------- stop old ones, check ports
bash "$HERE/stop-standins.sh"
port_busy() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
for port in 5080 4569 445; do
    if port_busy "$port"; then die "127.0.0.1:$port is already in use by something not started by this script"; fi
done
mkdir -p "$RUN"
if [ "${1:-}" = "--fresh" ]; then rm -rf "$RUN/s3" "$RUN/smb/photos"; fi
: > "$RUN/pids"
rm -f "$RUN/env"   # written again only once everything is up

# ---------------------------------------------------------------- install what is missing
command -v dotnet >/dev/null || die "the .NET SDK (dotnet) is missing"
missing=()
command -v curl >/dev/null       || missing+=(curl)
command -v node >/dev/null       || missing+=(nodejs)
command -v npm >/dev/null        || missing+=(npm)
command -v smbd >/dev/null       || missing+=(samba)
command -v smbpasswd >/dev/null  || missing+=(samba-common-bin)
command -v rclone >/dev/null     || missing+=(rclone)
command -v useradd >/dev/null    || missing+=(passwd)
source "$(dirname "${BASH_SOURCE[0]}")/apt-missing.sh"
if [ ${#missing[@]} -gt 0 ]; then apt_install "${missing[@]}"; fi
if [ "$(node -p "try{require('$HERE/s3/node_modules/s3rver/package.json').version}catch(e){''}")" != "3.7.1" ]; then
    log "npm install in stubs/s3"
    (cd "$HERE/s3" && npm install --no-audit --no-fund --loglevel=error) || die "npm install in stubs/s3 failed"
fi

# ---------------------------------------------------------------- helpers
start() { # name logfile command... : start in the background, record the PID
    local name="$1" logf="$2"; shift 2
    nohup "$@" </dev/null >"$logf" 2>&1 &
    echo "$name $!" >> "$RUN/pids"
    log "started $name (pid $!), log $logf"
}
wait_for() { # name pid check-command... : wait until the check passes, the process dies, or time is up
    local name="$1" pid="$2"; shift 2
    local t0=$SECONDS
    until "$@" >/dev/null 2>&1; do
        kill -0 "$pid" 2>/dev/null || die "$name exited while starting (see its log in $RUN)"
        [ $((SECONDS - t0)) -lt "$TIMEOUT" ] || die "$name did not answer within ${TIMEOUT}s (see its log in $RUN)"
        sleep 0.5
    done
    log "$name answers after $((SECONDS - t0))s"
}
pid_of() { awk -v n="$1" '$1 == n {print $2}' "$RUN/pids"; }

# ---------------------------------------------------------------- a. StandInServer
dll="$HERE/StandInServer/bin/Release/net10.0/StandInServer.dll"
if [ ! -f "$dll" ] || [ -n "$(find "$HERE/StandInServer" -maxdepth 1 -type f -newer "$dll")" ]; then
    log "dotnet build StandInServer"
    dotnet build "$HERE/StandInServer" -c Release -nologo -v q -nodeReuse:false -p:UseSharedCompilation=false \
        >"$RUN/server-build.log" 2>&1 || { tail -30 "$RUN/server-build.log"; die "StandInServer build failed"; }
fi
seed_args=()
if [ -n "${STANDIN_SEED:-}" ]; then seed_args=(--seed "$STANDIN_SEED"); fi
start server "$RUN/server.log" dotnet "$dll" --urls http://127.0.0.1:5080 "${seed_args[@]}"

# ---------------------------------------------------------------- b. S3 (s3rver)
mkdir -p "$RUN/s3"
start s3 "$RUN/s3.log" node "$HERE/s3/node_modules/s3rver/bin/s3rver.js" -d "$RUN/s3" -a 127.0.0.1 -p 4569 \
    --configure-bucket gf-events-hires --configure-bucket gf-events-lowres --configure-bucket gf-app-logs

# ---------------------------------------------------------------- c. SMB share (samba, private config)
SMB="$RUN/smb"
mkdir -p "$SMB"/{photos,private,lock,state,cache,pid,log,ncalrpc}
id gfuser >/dev/null 2>&1 || useradd --system --no-create-home --shell /usr/sbin/nologin gfuser
cat > "$SMB/smb.conf" <<CONF
# Private config of the SMB stand-in (written by start-standins.sh); the machine's own is untouched.
[global]
   server role = standalone server
   workgroup = WORKGROUP
   interfaces = 127.0.0.1/8
   bind interfaces only = yes
   smb ports = 445
   disable netbios = yes
   server min protocol = SMB2
   map to guest = never
   security = user
   passdb backend = tdbsam:$SMB/private/passdb.tdb
   private dir = $SMB/private
   lock directory = $SMB/lock
   state directory = $SMB/state
   cache directory = $SMB/cache
   pid directory = $SMB/pid
   ncalrpc dir = $SMB/ncalrpc
   log file = $SMB/log/smbd.log
   max log size = 1000
   load printers = no
   printing = bsd
   printcap name = /dev/null
   disable spoolss = yes
   usershare path =

[photos]
   path = $SMB/photos
   valid users = gfuser
   read only = no
   browseable = yes
   # Files are created as root so tests can put/remove files on either side.
   force user = root
CONF
printf 'gfpass\ngfpass\n' | smbpasswd -c "$SMB/smb.conf" -s -a gfuser >/dev/null
# smbd makes its own process group (it signals that group when it exits), so it is not run with
# --no-process-group: that would take down the caller's process group on stop.
start smb "$RUN/smb.log" smbd --foreground --configfile="$SMB/smb.conf"

# ---------------------------------------------------------------- wait and check
wait_for server "$(pid_of server)" curl -sf http://127.0.0.1:5080/connecttest.txt
[ "$(curl -sf http://127.0.0.1:5080/connecttest.txt)" = "Microsoft Connect Test" ] || die "server: wrong probe body"
curl -sf -H 'X-Api-Key: demo-key-0001' http://127.0.0.1:5080/gf/api/partner >/dev/null || die "server: /gf/api/partner failed"

wait_for s3 "$(pid_of s3)" curl -sf http://127.0.0.1:4569/
s3_check_py() {
    python3 - <<'PY'
import boto3
s3 = boto3.client("s3", endpoint_url="http://127.0.0.1:4569", region_name="us-east-1",
                  aws_access_key_id="S3RVER", aws_secret_access_key="S3RVER",
                  config=boto3.session.Config(s3={"addressing_style": "path"}))
names = {b["Name"] for b in s3.list_buckets()["Buckets"]}
assert {"gf-events-hires", "gf-events-lowres", "gf-app-logs"} <= names, names
s3.put_object(Bucket="gf-events-lowres", Key="_standin-check/hello.txt", Body=b"hello")
keys = [o["Key"] for o in s3.list_objects_v2(Bucket="gf-events-lowres", Prefix="_standin-check/").get("Contents", [])]
assert keys == ["_standin-check/hello.txt"], keys
s3.delete_object(Bucket="gf-events-lowres", Key="_standin-check/hello.txt")
PY
}
s3=(curl -sf --aws-sigv4 "aws:amz:us-east-1:s3" --user S3RVER:S3RVER -H "x-amz-content-sha256: UNSIGNED-PAYLOAD")
s3_check_curl() {
    "${s3[@]}" http://127.0.0.1:4569/ | grep -q '<Name>gf-events-hires</Name>' &&
    "${s3[@]}" -X PUT --data-binary hello http://127.0.0.1:4569/gf-events-lowres/_standin-check/hello.txt &&
    "${s3[@]}" "http://127.0.0.1:4569/gf-events-lowres?list-type=2&prefix=_standin-check/" | grep -q '<Key>_standin-check/hello.txt</Key>' &&
    "${s3[@]}" -X DELETE http://127.0.0.1:4569/gf-events-lowres/_standin-check/hello.txt
}
if python3 -c 'import boto3' 2>/dev/null; then
    s3_check_py || die "s3: put/list check (boto3) failed"; log "s3: put/list/delete checked with boto3"
else
    s3_check_curl || die "s3: put/list check (curl) failed"; log "s3: put/list/delete checked with curl"
fi

# The seed's photos: a JPEG at the hi-res key of every seed order image, made by the server.
keys=$(curl -sf http://127.0.0.1:5080/_seed/hires-keys) || die "server: /_seed/hires-keys failed"
for key in $keys; do
    curl -sf "http://127.0.0.1:5080/_seed/photo?key=$key" |
        "${s3[@]}" -X PUT --data-binary @- "http://127.0.0.1:4569/gf-events-hires/$key" >/dev/null ||
        die "s3: putting the seed photo $key failed"
done
log "s3: seed photos put in gf-events-hires"

rclone_t() {
    RCLONE_CONFIG_T_TYPE=smb RCLONE_CONFIG_T_HOST=127.0.0.1 RCLONE_CONFIG_T_USER=gfuser \
    RCLONE_CONFIG_T_PASS="$(rclone obscure gfpass)" rclone --config /dev/null --retries 1 --low-level-retries 1 "$@"
}
wait_for smb "$(pid_of smb)" rclone_t lsd T:photos
log "smb: rclone lsd T:photos works"

# ---------------------------------------------------------------- d. CUPS with a PDF queue (printer stand-in)
bash "$HERE/cups-setup.sh"

# ---------------------------------------------------------------- env for callers
cat > "$RUN/env" <<'ENV'
export DALVETRO_GF_API_URL=http://127.0.0.1:5080/gf/api/
export DALVETRO_GF_STAGING_API_URL=http://127.0.0.1:5080/gf/api/
export DALVETRO_GF_CORRECTION_API_URL=http://127.0.0.1:5080/gf/correction/api/
export DALVETRO_S3_URL=http://127.0.0.1:4569
export AWS_ACCESS_KEY_ID=S3RVER
export AWS_SECRET_ACCESS_KEY=S3RVER
export AWS_REGION=us-east-1
export DALVETRO_UPDATE_URL=http://127.0.0.1:5080/updates/
export DALVETRO_CONNECTIVITY_URL=http://127.0.0.1:5080/connecttest.txt
export DALVETRO_SMB_HOST=127.0.0.1
export DALVETRO_SMB_SHARE=photos
export DALVETRO_SMB_USER=gfuser
export DALVETRO_SMB_PASSWORD=gfpass
export DALVETRO_GOOGLE_OAUTH_URL=http://127.0.0.1:5080/google/oauth/auth
export DALVETRO_GOOGLE_TOKEN_URL=http://127.0.0.1:5080/google/oauth/token
export DALVETRO_GOOGLE_SHEETS_URL=http://127.0.0.1:5080/google/sheets/
export DALVETRO_GOOGLE_CLIENT_ID=standin-client
export DALVETRO_GOOGLE_CLIENT_SECRET=standin-secret
export DALVETRO_GOOGLE_API_KEY=standin-api-key
export DALVETRO_GOOGLE_APP_ID=standin-app
export DALVETRO_TEMPLIFIED_API_URL=http://127.0.0.1:5080/templified/
export DALVETRO_QUEUE_HUB_URL=http://127.0.0.1:5080/hubs/queue
export DALVETRO_QUEUE_HUB_KEY=standin-hub-key
export DALVETRO_REMOVEBG_URL=http://127.0.0.1:5080/removebg/v1.0/removebg
ENV
log "all stand-ins up; PIDs in $RUN/pids; source $RUN/env for:"
cat "$RUN/env"
