#!/bin/sh
# Lays out a PyPyDirectory (the map server setting that names a Python with GDAL, a PyPy install on
# Windows) from Debian's packages: <directory>/python.exe is python3 with python3-gdal, and
# <directory>/Scripts/ holds gdal-bin's gdal_edit.py, gdal_merge.py and gdal2tiles.py, the scripts
# that MapProject.GeoTiffToMap runs. Usage: make.sh <directory>
set -e
dir=${1:?usage: make.sh <directory>}
mkdir -p "$dir/Scripts"
ln -sf /usr/bin/python3 "$dir/python.exe"
for script in gdal_edit.py gdal_merge.py gdal2tiles.py; do
    ln -sf "/usr/bin/$script" "$dir/Scripts/$script"
done
