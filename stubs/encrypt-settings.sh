#!/usr/bin/env bash
# Encrypts a plain JSON file into the agent's settings format (what SelbeRia.Crypto.Decrypt reads):
# AES-256-CBC with PKCS7 padding under the agent's fixed key and IV, as one line of base64.
# usage: encrypt-settings.sh PLAIN.json OUT
set -euo pipefail
openssl enc -aes-256-cbc -K 5f3a9c1e7b2d4086a1c3e5f7092b4d6f8e0a2c4e6081a3c5e7f9b1d3f5a7c9e1 -iv 0f1e2d3c4b5a69788796a5b4c3d2e1f0 -base64 -A -in "$1" -out "$2"
