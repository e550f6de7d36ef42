#!/bin/bash
# Test stand-in for the Mac installer's driver script: the PPD already lies beside it.
exit 0
