#!/usr/bin/env bash
# Makes the certificates for running against the stand-ins here (run as root):
# - certs/localhost.crt/.key: the stand-ins' https certificate, added to the system's trust
#   (ca-certificates-mono copies it into Mono's store);
# - certs/SyncCert.pfx: the service's client certificate for the Azure login (CertName and
#   CertPassword in Settings.json), written so that Mono can read it.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p certs

if [ ! -f certs/localhost.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost/OU=AzureCatalogSynch stubs $(date +%s)" \
        -addext "subjectAltName=DNS:localhost" -keyout certs/localhost.key -out certs/localhost.crt
fi
cp certs/localhost.crt /usr/local/share/ca-certificates/azurecatalogsynch-stubs.crt
update-ca-certificates

if [ ! -f certs/SyncCert.pfx ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=AzureCatalogSynch" \
        -keyout certs/SyncCert.key -out certs/SyncCert.crt
    openssl pkcs12 -export -in certs/SyncCert.crt -inkey certs/SyncCert.key -out certs/SyncCert.pfx \
        -passout pass:stub-cert-password -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
fi
