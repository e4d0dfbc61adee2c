# Sourced by the stand-in scripts (which define log and die): installs the named Debian packages,
# keeping their services from starting on install (the scripts start their own).
apt_install() {
    log "apt-get install $*"
    local made_policy=""
    if [ ! -e /usr/sbin/policy-rc.d ]; then
        printf '#!/bin/sh\nexit 101\n' > /usr/sbin/policy-rc.d && chmod +x /usr/sbin/policy-rc.d && made_policy=1
    fi
    apt-get update -qq || die "apt-get update failed"
    apt-get install -y -qq --no-install-recommends "$@" >/tmp/standins-apt.log 2>&1 \
        || { tail -20 /tmp/standins-apt.log; die "apt-get install failed"; }
    if [ -n "$made_policy" ]; then rm -f /usr/sbin/policy-rc.d; fi
}
