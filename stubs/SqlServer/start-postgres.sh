#!/bin/sh
# Stand-in for SQL Server used to run the service here: starts Debian's PostgreSQL 15
# (the stand-in's back end) and gives user postgres the password 'postgres'. Idempotent.
# Installing the package (apt-get install -y postgresql) is the CI's job. Run as root.
set -e
pg_lsclusters -h | grep -q "^15 *main" || pg_createcluster 15 main
pg_ctlcluster 15 main status >/dev/null 2>&1 || pg_ctlcluster 15 main start
su postgres -c "psql -q -c \"ALTER USER postgres PASSWORD 'postgres'\""
