#!/bin/sh
# Stand-in installer for the update check: leaves a mark instead of installing.
echo "Trade Journal update installer ran at $(date)" >> "${HOME}/trade-journal-update-installed.txt"
