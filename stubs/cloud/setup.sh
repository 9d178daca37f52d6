#!/bin/sh
# Stands in for the program's downloaded setup (installer): records its arguments and succeeds.
# The cloud stand-in writes its records folder into the copy it serves.
echo "$*" >> '{records}/setup-runs.log'
exit 0
