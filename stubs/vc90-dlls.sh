#!/usr/bin/env bash
# Stand-in for the three Windows VC9 runtime DLLs (msvcr90.dll) that `BFU.Cli -test` reads.
# Writes three related files into the current folder under exactly the Windows paths named in
# Program.cs (on Linux each such path is one plain file name): a few hundred KiB of random bytes,
# then two later versions with a few bytes changed, inserted and removed in different places.
set -euo pipefail
d='c:\windows\winsxs\x86_microsoft.vc90.crt_1fc8b3b9a1e18e3b_9.0.'
v1="${d}21022.8_none_bcb86ed6ac711f91\\msvcr90.dll"
v2="${d}30729.4926_none_508ed732bcbc0e5a\\msvcr90.dll"
v3="${d}30729.4974_none_50940634bcb759cb\\msvcr90.dll"

# edit FILE POS DEL TEXT: prints FILE with DEL bytes at POS replaced by TEXT
edit() { head -c "$2" "$1"; printf %s "$4"; tail -c +$(($2 + $3 + 1)) "$1"; }

head -c 400000 /dev/urandom > "$v1"
edit "$v1" 100000 8 'CHANGED!' > vc90.tmp
edit vc90.tmp 250000 0 'sixteen inserted' > "$v2"
edit "$v2" 50000 12 '' > vc90.tmp
edit vc90.tmp 300000 15 'v9.0.30729.4974' > "$v3"
rm vc90.tmp
