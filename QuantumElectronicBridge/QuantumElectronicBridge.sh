#!/bin/sh
# Starts the bridge under mono; the server's Erp:ElectronicBridgePath points here on machines without Windows.
exec mono "$(dirname "$0")/QuantumElectronicBridge.exe" "$@"
