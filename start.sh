#!/usr/bin/env bash
# Builds, starts the archive server stand-in on localhost:8080, registers the add-in and opens the
# Outlook stand-in on the sample mailbox (stubs/sample).
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build src/velmeTor -v q -nologo
dotnet build stubs/ArchiveServer -v q -nologo
mono stubs/ArchiveServer/bin/Debug/net48/ArchiveServer.exe http://localhost:8080/api/ anna geheim stubs/sample/archive.json &
server=$!
trap "kill $server" EXIT
bin=src/velmeTor/bin/Debug/net48
mono $bin/Outlook.exe /regserver $bin/velmeTor.dll
mono $bin/Outlook.exe stubs/sample
