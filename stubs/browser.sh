#!/bin/sh
# Stand-in for the user's web browser: Wine's winebrowser passes it the URL that the launcher opened
# through the shell; it only records the URL, one per line.
echo "$1" >> "${TELTEDOR_BROWSER_LOG:-/tmp/teltedor-browser.log}"
