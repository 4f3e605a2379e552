#!/usr/bin/env bash
# Builds the example host and runs it under Mono: each line of standard input is one command.
# Installs Mono first when it is missing.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null; then
	apt-get update -qq
	DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel >/dev/null
fi
dotnet build example -c Release -nologo -v q >&2
exec mono example/bin/Release/net48/MultiskanFCSimulator.Example.exe
